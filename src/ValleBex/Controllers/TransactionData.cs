using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Paytm;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Authorization;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using System.Security.Claims;
using System.Dynamic;
using ValleBex.SqlLiteDB;
using QRCoder;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Net.Mime;
using IPAddress = System.Net.IPAddress;
using MySql.Data.MySqlClient;

namespace ValleBex.Controllers
{
    /// <summary>
    /// One record shared by all four operations, with fields held as strings exactly as exchanged
    /// with the gateway. Amount fields are parsed with double.Parse before being sent.
    /// </summary>
    public class TransactionData
    {
        public string TransactionId { get; set; } // request.txnId
        public string MID { get; set; }     // request.mid
        public string Amount { get; set; } // request.txnAmount

        public string OrderId { get; set; }  // Link to the order

        /// <summary>
        /// Must parse as a number before InitiateRefundAsync is called, or FormatException reaches
        /// the caller.
        /// </summary>
        public string RefundAmount { get; set; }  // request.refundAmount

        public string TotalRefundAmount { get; set; } // request.totalRefundAmount

        public string UserCreditExpectedDate{ get; set; }  // response.body.refundDetailInfoList[0].userCreditExpectedDate

        public string userCreditInitiateStatus { get; set; }  // response.body.refundDetailInfoList[0].userCreditInitiateStatus


        /// <summary>
        /// CheckRefundStatusAsync sends this value, so it must equal the refId used when initiating
        /// the refund.
        /// </summary>
        public string RefId { get; set; }          // request.refId

        public string AcceptRefundStatus { get; set; } // must-have  // request.acceptRefundStatus // not in body response if txn fails

        public string ResultCode { get; set; } // response.body.resultInfo.resultCode

        public string ResultStatus { get; set; } // response.body.resultInfo.resultStatus

        public string resultMsg { get; set; } //  response.body.resultInfo.resultMsg

        public string txnDate { get; set; } // response.body.txnDate

        public string RefundId { get; set; } // response.body.refundId Send this Value while checking refund status

        /// <summary>
        /// When null, the log prints an empty Type.
        /// </summary>
        public int? Type { get; set; } // 1 QR creation, 2 transaction status, 3 initiate refund, 4 refund status
    }
}
