-- Stand-in rows: the tag-detail APIs (APIID 8 and 14, the ones GetTagIDDetails reads) point at the
-- tag-detail bank stand-in of stubs/StandIns/TagDetailBank.cs on 127.0.0.1:5090.
INSERT INTO fastagapiconfig (APIID, APIPath, APIName, MerchantID, Active) VALUES
  (8, 'http://127.0.0.1:5090/tagbank/ReqTagDetails', 'TagDetails', 1, 1),
  (14, 'http://127.0.0.1:5090/tagbank/ReqTagDetails', 'TagDetails', 1, 1)
ON DUPLICATE KEY UPDATE APIPath = VALUES(APIPath), Active = VALUES(Active);
