-- Points the Paytm gateway calls (fastagapiconfig APIID 1-5, MerchantID 1: 1-4 from PayTm.cs, 5 from PaytmController.LinkPaytm) at the stand-in on 127.0.0.1:5090.
INSERT INTO fastagapiconfig (APIID, APIPath, APIName, MerchantID, Active) VALUES
  (1, 'http://127.0.0.1:5090/paytm/qr/create', 'Paytm QR create', 1, 1),
  (2, 'http://127.0.0.1:5090/paytm/order/status', 'Paytm order status', 1, 1),
  (3, 'http://127.0.0.1:5090/paytm/refund/apply', 'Paytm refund', 1, 1),
  (4, 'http://127.0.0.1:5090/paytm/refund/status', 'Paytm refund status', 1, 1),
  (5, 'http://127.0.0.1:5090/paytm/link/create', 'Paytm link create', 1, 1)
ON DUPLICATE KEY UPDATE APIPath = VALUES(APIPath), APIName = VALUES(APIName), Active = 1;
