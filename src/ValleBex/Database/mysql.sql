-- ValleBex MySQL/MariaDB schema, written from the queries and procedure calls in the code.
-- Needs lower_case_table_names=1 (the code writes MUserInfo/muserinfo, MUserRole).
-- Safe to load again: tables are created only if missing, procedures are replaced.

CREATE TABLE IF NOT EXISTS muserrole (
  UserRoleID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  RoleName VARCHAR(50) NOT NULL,
  Active INT NOT NULL DEFAULT 1
);

-- Password is Common.Encrypt(password, SecurityKey); SecurityKey is a GUID string.
CREATE TABLE IF NOT EXISTS muserinfo (
  UserInfoID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  UserID VARCHAR(50) NOT NULL UNIQUE,
  Password VARCHAR(255) NOT NULL,
  SecurityKey VARCHAR(64) NOT NULL,
  UserRoleID INT NOT NULL,
  STTypeid INT NOT NULL DEFAULT 0,
  ReasonofST VARCHAR(255) NULL,
  Locked INT NOT NULL DEFAULT 0,
  UserValidityDate DATETIME NULL,
  Active INT NOT NULL DEFAULT 1,
  IsApproved INT NOT NULL DEFAULT 1,
  LoginStatus INT NOT NULL DEFAULT 0,
  KEY (UserRoleID)
);

CREATE TABLE IF NOT EXISTS ihmclblacklistfinaltagdetails (
  TagID VARCHAR(64) NOT NULL PRIMARY KEY,
  Status VARCHAR(10) NOT NULL,
  ReasonCode VARCHAR(20) NULL,
  EffectiveDate DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- Lane transactions; IsManual=1 marks manual (handheld) ones, counted by USP_GetManualTranxCount.
CREATE TABLE IF NOT EXISTS lanetransactions (
  LaneTransactionNumber BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ProjectID INT NULL,
  PlazaID INT NULL,
  LaneID INT NULL,
  LaneDirectionID INT NULL,
  TDateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  CardID VARCHAR(64) NULL,
  VehicleNumber VARCHAR(20) NULL,
  IsManual INT NOT NULL DEFAULT 0,
  IsTCCancel INT NULL,
  ATTRIBUTE_4 VARCHAR(100) NOT NULL DEFAULT '',
  ATTRIBUTE_14 VARCHAR(100) NULL,
  KEY (CardID, TDateTime),
  KEY (VehicleNumber, TDateTime),
  KEY (TDateTime)
);

-- Values of the handheld transactions (USP_HH_Transaction_IU, USP_HH_CashTransaction_IU); added
-- this way so that a database made before them gets them too.
ALTER TABLE lanetransactions ADD COLUMN IF NOT EXISTS PlazaLaneTransactionNumber BIGINT NULL,
  ADD COLUMN IF NOT EXISTS OperationCollectionNumber BIGINT NULL, ADD COLUMN IF NOT EXISTS ReceiptNumber BIGINT NULL,
  ADD COLUMN IF NOT EXISTS ClassID INT NULL, ADD COLUMN IF NOT EXISTS MOP VARCHAR(10) NULL,
  ADD COLUMN IF NOT EXISTS Fare DECIMAL(10,2) NULL;

-- Column 3 (index 2) must be APIPath: TagDetailsController reads Rows[0][2] of "select *".
CREATE TABLE IF NOT EXISTS fastagapiconfig (
  ConfigID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  APIID INT NOT NULL,
  APIPath VARCHAR(500) NOT NULL,
  APIName VARCHAR(100) NULL,
  MerchantID INT NOT NULL DEFAULT 1,
  Active INT NOT NULL DEFAULT 1,
  UNIQUE KEY (APIID, MerchantID)
);

CREATE TABLE IF NOT EXISTS mmerchant (
  MerchantID INT NOT NULL PRIMARY KEY,
  MerchantName VARCHAR(100) NULL,
  ClientId VARCHAR(200) NULL,
  ClientSecretKey VARCHAR(500) NULL,
  Active INT NOT NULL DEFAULT 1
);

-- QRReqId holds the order id the bank echoes back (custRef, orderId, "ORD..."), so it is text.
CREATE TABLE IF NOT EXISTS merchanttransactions (
  QRReqId VARCHAR(64) NOT NULL PRIMARY KEY,
  ProjectID INT NULL,
  PlazaID INT NULL,
  LaneTransactionNumber BIGINT NULL,
  QRreqdatetime DATETIME NULL,
  QRexpiredatetime DATETIME NULL,
  QRAmount DECIMAL(12,2) NULL,
  QRresponsedatetime DATETIME NULL,
  QRresponsestatus VARCHAR(50) NULL,
  QRresponsemessage VARCHAR(500) NULL,
  QRresponseerror VARCHAR(500) NULL,
  QRData TEXT NULL,
  QRImage MEDIUMTEXT NULL,
  Callbackresponsedatetime DATETIME(6) NULL,
  CallBackHMAC VARCHAR(500) NULL,
  CallBackOperationName VARCHAR(100) NULL,
  CallBackResCode VARCHAR(50) NULL,
  CallBackResDesc VARCHAR(500) NULL,
  CallBackTxnId VARCHAR(100) NULL,
  RefundTxnId VARCHAR(100) NULL,
  RefundTxnRefId VARCHAR(100) NULL,
  RefundCustRefId VARCHAR(100) NULL,
  RefundResCode VARCHAR(50) NULL,
  RefundResDesc VARCHAR(500) NULL,
  RefundAmount DECIMAL(12,2) NULL,
  RefundHMAC VARCHAR(500) NULL,
  RefundDateTime DATETIME(6) NULL,
  IsTfd TINYINT NULL,
  Extra_1 VARCHAR(200) NULL,
  Extra_2 VARCHAR(200) NULL,
  Extra_3 VARCHAR(200) NULL,
  KEY (CallBackTxnId)
);

CREATE TABLE IF NOT EXISTS merchantrefund (
  RefundID BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  QRReqId VARCHAR(64) NOT NULL,
  RefundAmount DECIMAL(12,2) NULL,
  RefundReqDateTime DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  Callbackresponsedatetime DATETIME(6) NULL,
  CallBackHMAC VARCHAR(500) NULL,
  CallBackResCode VARCHAR(50) NULL,
  CallBackResDesc VARCHAR(500) NULL,
  CallBackTxnId VARCHAR(100) NULL,
  KEY (QRReqId)
);

CREATE TABLE IF NOT EXISTS mfastagbank (
  FastagBankID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  BankName VARCHAR(100) NULL,
  RallelorAPIPrivateKeyPath VARCHAR(500) NULL,
  PrivateKeypwd VARCHAR(200) NULL,
  Active INT NOT NULL DEFAULT 1
);

-- Named settings read by the procedures.
CREATE TABLE IF NOT EXISTS msettings (
  SettingName VARCHAR(100) NOT NULL PRIMARY KEY,
  DefaultValue1 VARCHAR(500) NOT NULL,
  Description VARCHAR(500) NULL
);

INSERT IGNORE INTO msettings (SettingName, DefaultValue1, Description) VALUES
  ('DailyManualTranxLimit', '100', 'Hold when today''s manual transactions reach this % of the previous day''s'),
  ('FasTagOrgID', 'VBEX', 'orgId in the ReqTagDetails requests of usp_FasTag_RequestBlacklist_Get');

DELIMITER //

-- Handheld tag transaction (GetHHTransaction): a manual row with the tag in CardID.
CREATE OR REPLACE PROCEDURE USP_HH_Transaction_IU(IN _PlazaLaneTransactionNumber BIGINT,
  IN _OperationCollectionNumber BIGINT, IN _ReceiptNumber BIGINT, IN _TagID VARCHAR(64), IN _TagClassID INT,
  IN _LaneID INT, IN _LaneDirectionID INT)
BEGIN
  INSERT INTO lanetransactions (PlazaLaneTransactionNumber, OperationCollectionNumber, ReceiptNumber, CardID,
    ClassID, LaneID, LaneDirectionID, TDateTime, IsManual)
  VALUES (_PlazaLaneTransactionNumber, _OperationCollectionNumber, _ReceiptNumber, _TagID, _TagClassID, _LaneID,
    _LaneDirectionID, NOW(), 1);
END //

-- Handheld cash transaction (CashTransaction): a manual row; TransactionNumber 0 makes a new number.
CREATE OR REPLACE PROCEDURE USP_HH_CashTransaction_IU(IN LaneID INT, IN ClassID INT, IN MOP VARCHAR(10),
  IN PlateNumber VARCHAR(20), IN ReceiptNumber BIGINT, IN Fare DECIMAL(10,2), IN TransactionNumber BIGINT)
BEGIN
  INSERT INTO lanetransactions (LaneTransactionNumber, LaneID, ClassID, MOP, VehicleNumber, ReceiptNumber, Fare,
    TDateTime, IsManual)
  VALUES (NULLIF(TransactionNumber, 0), LaneID, ClassID, MOP, PlateNumber, ReceiptNumber, Fare, NOW(), 1);
END //

-- Manual transactions of the previous day and of today for a plaza (rows without a plaza count
-- for every plaza), and the limit in %. _LaneID and _Operation are accepted and not used.
CREATE OR REPLACE PROCEDURE USP_GetManualTranxCount(IN _LaneID VARCHAR(20), IN _ProjectID VARCHAR(20),
  IN _PlazaID VARCHAR(20), IN _Operation VARCHAR(5))
BEGIN
  SELECT
    (SELECT COUNT(*) FROM lanetransactions
      WHERE IsManual = 1 AND TDateTime >= CURDATE() - INTERVAL 1 DAY AND TDateTime < CURDATE()
        AND (ProjectID IS NULL OR ProjectID = _ProjectID) AND (PlazaID IS NULL OR PlazaID = _PlazaID)) AS TotalTranPrevious,
    (SELECT COUNT(*) FROM lanetransactions
      WHERE IsManual = 1 AND TDateTime >= CURDATE() AND TDateTime < CURDATE() + INTERVAL 1 DAY
        AND (ProjectID IS NULL OR ProjectID = _ProjectID) AND (PlazaID IS NULL OR PlazaID = _PlazaID)) AS TotalTranToday,
    COALESCE((SELECT DefaultValue1 FROM msettings WHERE SettingName = 'DailyManualTranxLimit'), '0') AS DefaultValue1;
END //

-- NPCI ReqTagDetails request text; $RequestNo is replaced by the caller. As in GetTagIDDetails,
-- a search value longer than 19 characters is a tag id, otherwise a vehicle number.
CREATE OR REPLACE PROCEDURE usp_FasTag_RequestBlacklist_Get(IN ProjectID VARCHAR(20), IN PlazaID VARCHAR(20),
  IN FastagReq_FileID VARCHAR(20), IN CCHTRANSACTIONID VARCHAR(100), IN OperationType VARCHAR(5))
BEGIN
  DECLARE v VARCHAR(700) DEFAULT REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(TRIM(COALESCE(CCHTRANSACTIONID, '')),
    '&', '&amp;'), '<', '&lt;'), '>', '&gt;'), '"', '&quot;'), '''', '&apos;');
  DECLARE ts VARCHAR(19) DEFAULT DATE_FORMAT(NOW(), '%Y-%m-%dT%H:%i:%s');
  DECLARE org VARCHAR(500) DEFAULT COALESCE((SELECT DefaultValue1 FROM msettings WHERE SettingName = 'FasTagOrgID'), '');
  DECLARE istag INT DEFAULT CHAR_LENGTH(TRIM(COALESCE(CCHTRANSACTIONID, ''))) > 19;
  SELECT CONCAT('<etc:ReqTagDetails xmlns:etc="http://npci.org/etc/schema/">',
    '<Head ver="1.0" ts="', ts, '" orgId="', org, '" msgId="$RequestNo" />',
    '<Txn id="$RequestNo" note="" refId="" refUrl="" ts="', ts, '" type="FETCH" orgTxnId="">',
    '<Vehicle TID="" vehicleRegNo="', IF(istag, '', v), '" tagId="', IF(istag, v, ''), '" />',
    '</Txn></etc:ReqTagDetails>') AS RequestXML;
END //

DELIMITER ;
