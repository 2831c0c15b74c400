/*
 * Plain data carriers for a merchant QR payment flow. One record covers a lane transaction with
 * its QR request, response and callback details. The other shapes hold a transaction status check
 * result with its complaint list, a refund request, the refund reply and a condensed refund
 * outcome. None of the types contains logic.
 */
using System;
using System.Collections.Generic;
namespace ValleBex.Controllers;
public class MerchantTransaction
{
    /// <summary>
    /// ProjectID is a byte, so it holds only 0 through 255.
    /// </summary>
    public byte ProjectID { get; set; }
    public Int32 PlazaID { get; set; }
    public Int64 LaneTransactionNumber { get; set; }
    public Int64 QRReqId { get; set; }
    /// <summary>
    /// These DateTime members are not nullable, so a stage not yet reached reads as
    /// DateTime.MinValue rather than null.
    /// </summary>
    public DateTime QRreqdatetime { get; set; }
    public DateTime QRexpiredatetime { get; set; }
    /// <summary>
    /// The amount is a decimal here, while the status and refund shapes carry amounts as strings
    /// that must be parsed.
    /// </summary>
    public decimal QRAmount { get; set; }
    public DateTime QRresponsedatetime { get; set; }
    public DateTime Callbackresponsedatetime { get; set; }
    public string ?QRresponsestatus { get; set; }
    public string ?QRresponsemessage { get; set; }
    public string ?QRresponseerror { get; set; }
    public string ?QRData { get; set; }
    public string ?QRImage { get; set; }
    public string ?CallBackHMAC { get; set; }
    public string ?CallBackOperationName { get; set; }
    public string ?CallBackResCode { get; set; }
    public string ?CallBackResDesc { get; set; }
    public string ?CallBackTxnId { get; set; }
    /// <summary>
    /// IsTfd is a nullable byte, so an unset value stays distinct from zero.
    /// </summary>
    public byte? IsTfd { get; set; }
    public string ?Extra_1 { get; set; }
    public string ?Extra_2 { get; set; }
    public string ?Extra_3 { get; set; }

}

 public class MerchantCheckTxnStatusResponse
    {
        public string? OperationName { get; set; }
        public string? HMAC { get; set; }
        public string? TimeStamp { get; set; }
        public string? TxnId { get; set; }
        public string? ResCode { get; set; }
        public string? ResDesc { get; set; }
        public string? OrgTxnType { get; set; }
        public string? OrgTxnId { get; set; }
        public string? OrgTxnRefId { get; set; }
        public string? OrgCustRefId { get; set; }
        public string? OrgTxnPayerAddr { get; set; }
        public string? OrgTxnPayerAccNo { get; set; }
        public string? OrgTxnPayeeAddr { get; set; }
        public string? OrgTxnPayeeAccNo { get; set; }
        public string? OrgTxnAmount { get; set; }
        public string? OrgTxnRemarks { get; set; }
        public string? OrgTxnDesc { get; set; }
        public string? OrgTxnStatus { get; set; }
        public string? OrgResCode { get; set; }
        public string? OrgResDesc { get; set; }
        /// <summary>
        /// This is the only non-nullable member in the class, so a response without it leaves
        /// DateTime.MinValue.
        /// </summary>
        public DateTime OrgTxnTimeStamp { get; set; }
        public string? ComplaintCategory { get; set; }
        public string? TxnTranModeType { get; set; }
        public string? OnUsFlag { get; set; }
        public ComplaintDescListArray? ComplaintDescListArray { get; set; }
        public string? PayerRespCode { get; set; }
        public string? PayerRespDesc { get; set; }
    }
    /// <summary>
    /// Wraps the list in its own object, so a serialized form nests the entries one level deeper
    /// under a ComplaintDescList member.
    /// </summary>
    public class ComplaintDescListArray
    {
        public List<ComplaintDescList>? ComplaintDescList { get; set; }
    }
    public class ComplaintDescList
    {
        public string? ComplaintDesc { get; set; }
        public string? ComplaintCode { get; set; }
        public string? ComplaintType { get; set; }
        public string? ComplaintURCSDesc { get; set; }
    }
    public class RefundRequest
    {
        public string? TxnId { get; set; }
        public string? OrgTxnId { get; set; }
        public string? Amount { get; set; }
        public string? PayerVirAddr { get; set; }
        public string? PayeeVirAddr { get; set; }
        public string? Remarks { get; set; }
    }
    public class MerchantRefundResponse
    {
        public string? OperationName { get; set; }    
        public string? TxnId { get; set; }   
        public string? TxnRefId { get; set; } 
        public string? CustRefId { get; set; }  
        public string? ResCode { get; set; }
        public string? ResDesc { get; set; }
        public string? TimeStamp { get; set; }   
        public string? HMAC { get; set; } 
    }
    /// <summary>
    /// Status is a plain int that stays 0 when not set. The other members mirror the refund
    /// response without OperationName, TimeStamp and HMAC.
    /// </summary>
    public class RefundResult
    {
        public int Status { get; set; }              
        public string? Message { get; set; }         
        public string? TxnId { get; set; }
        public string? TxnRefId { get; set; } 
        public string? CustRefId { get; set; } 
        public string? ResCode { get; set; } 
        public string? ResDesc { get; set; } 
    }
