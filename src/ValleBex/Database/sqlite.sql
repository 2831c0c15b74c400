-- ValleBex SQLite schema (the file SqliteDBPath + RALDALINPassValidateDB.db), as EF Core maps
-- SQLiteDBContext: PassData, tblTag and MLFFTagDetails. Safe to run again.

CREATE TABLE IF NOT EXISTS "tblBarcodeDetails" (
    "BarcodeData" TEXT NOT NULL CONSTRAINT "PK_tblBarcodeDetails" PRIMARY KEY,
    "PlazaID" INTEGER NOT NULL,
    "BarcodeType" INTEGER NOT NULL,
    "dtValidity" TEXT NULL,
    "Direction" INTEGER NOT NULL,
    "ValidateType" INTEGER NOT NULL,
    "SychPlazaID" TEXT NULL,
    "PlateNumber" TEXT NULL,
    "FisrtOut" INTEGER NOT NULL,
    "SecondIn" INTEGER NOT NULL,
    "FinalOut" INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS "tblTags" (
    "ID" TEXT NOT NULL CONSTRAINT "PK_tblTags" PRIMARY KEY,
    "TagID" TEXT NULL,
    "Direction" INTEGER NOT NULL,
    "LaneID" INTEGER NOT NULL,
    "TransTime" TEXT NULL
);

CREATE TABLE IF NOT EXISTS "tblMLFFData" (
    "TRANS_ID" TEXT NOT NULL CONSTRAINT "PK_tblMLFFData" PRIMARY KEY,
    "LANE_ID" TEXT NULL,
    "PLAZA_NAME" TEXT NULL,
    "RE_VEH_PLATE" TEXT NULL,
    "PASSAGE_TIME" TEXT NULL,
    "VEH_IMG_OCR" TEXT NULL,
    "PLATE_IMG_OCR" TEXT NULL,
    "MODE" TEXT NULL,
    "BLACKLIST" TEXT NULL,
    "TAGID" TEXT NULL,
    "TID" TEXT NULL,
    "TAG_CLASS" TEXT NULL
);
