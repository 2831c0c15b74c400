-- Stand-in rows: lane orders awaiting UPI payment at the IDFC, IDBI and Kotak stand-ins (order ids are the QRReqId
-- the banks echo back), so their webhooks and status checks have rows to update. Not real transactions.
INSERT IGNORE INTO merchanttransactions (QRReqId, ProjectID, PlazaID, LaneTransactionNumber, QRreqdatetime, QRAmount) VALUES
  ('IDFCORD1001', 1, 1, 1001, NOW(), 150.00), ('IDFCORD1002', 1, 1, 1002, NOW(), 85.00),
  ('IDBIORD2001', 1, 1, 2001, NOW(), 120.00), ('IDBIORD2002', 1, 1, 2002, NOW(), 240.00),
  ('KOTAKORD3001', 1, 1, 3001, NOW(), 95.00), ('KOTAKORD3002', 1, 1, 3002, NOW(), 60.00);
