/*
 * Holds application settings as static members shared by the whole process. Properties start at
 * null, 0 or false until assigned, while the trailing fields carry initial values. Common reads
 * Drive and Seperator to build log and directory paths and falls back to a fixed drive when Drive
 * is null.
 */
using System;
using Microsoft.Extensions.Configuration;

namespace ValleBex.SqlLiteDB
{
    public class Config
    {
        public static IConfiguration Configuration { get; set; }
        public static string ServerConString { get; set; }
       
        /// <summary>
        /// Serves as the path separator in every path Common builds; if it is left null,
        /// concatenation treats it as empty and the path segments run together.
        /// </summary>
        public static string Seperator { get;   set; }
        /// <summary>
        /// Prefixed directly to log paths, so it must end with a separator, e.g. C:\ rather than
        /// C:.
        /// </summary>
        public static string Drive { get;  set; }
        public static string DBFilePath { get; set; }
        public static bool IsLinux { get; set; }
        public static int PlazaID { get; set; }
        public static int ServiceRunningOn { get; set; }
        public static string CentralServerPath { get; set; }
        public static int ExpiredBarcodeDeleteTime { get; set; }
        public static int ExpiredTagsDeleteTime { get; set; }
        public static int SameDirection { get; set; }
        public static int OtherDirection { get; set; }
        public static string LaneName { get; set; }
        public static string Token { get; set; }
        public static string MLFFApi { get; set; }
        public static string MLFFQualApi { get; set; }
        public static string MLFFStatusApi { get; set; }
        public static String FilterDate { get; set; }
        public static string ApiCertificatePath { get; set; }
        public static string ReqFilePath { get; set; }
        public static string OrgID { get; set; }

        public static string MSIApi { get; set; }
        public static string MSICertificatePath { get; set; }

        public static string SICertificatePath { get; set; }
        public static string SIPassword { get; set; }

        public static string MidKey { get; set; }

        public static string KeyIv { get; set; }

        public static string KeyIvYesAven { get; set; }

        public static string IdfcSecretKey { get; set; }

        public static string IdfcMcHmac { get; set; }

        public static string IdfcSource { get; set; }

        public static string IsDualAPI { get; set; }

        public static string TagDetailURL { get; set; }

        public static int TimeOutInSec { get; set; }


        /// <summary>
        /// These are plain fields, not properties, and keep their initial values unless code
        /// assigns them.
        /// </summary>
        public static string ReqTagApiPath = "";
        public static string SSLCertificatePath = "";
        public static string ClientID = "";
        public static string ClientSecret = "";
        public static string PrivatekeyPwd = "PRIVATE_KEY_PASSWORD_PLACEHOLDER";
         
        public static string MSISourceID = "NORLALIN";
    }
}
