/*
 * Supplies process-wide logging and string encryption helpers. WriteErrorLog and WriteEventLog
 * only queue a timestamped line, and a single background thread, started on the first log call,
 * drains the queue. That thread appends each line to an hourly text file under a per-caller folder
 * and keeps one open writer per folder. CreateDirectory builds paths segment by segment, and
 * Encrypt/Decrypt derive a DES key and IV from a SHA-1 hash of an 8-character key.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ValleBex.SqlLiteDB
{
    public class Common
    {
        private sealed class LogEntry { public string Folder; public string Line; public DateTime When; }
        /// <summary>
        /// LogWriteLoop is the only consumer, and the ConcurrentQueue keeps arrival order, so lines
        /// land in files in the order they were queued.
        /// </summary>
        private static readonly BlockingCollection<LogEntry> _logQueue = new BlockingCollection<LogEntry>(new ConcurrentQueue<LogEntry>(), 100000);
        private static readonly object _logInit = new object();
        private static bool _logStarted;

        private static void EnsureLogWriter()
        {
            // The outer check avoids locking once the writer runs; the inner check stops two
            // racing first callers from each starting a thread.
            if (_logStarted) return;
            lock (_logInit)
            {
                if (_logStarted) return;
                var writer = new Thread(LogWriteLoop) { IsBackground = true, Name = "Common.LogWriter", Priority = ThreadPriority.BelowNormal };
                writer.Start();
                _logStarted = true;
            }
        }

        public static void WriteErrorLog(String message, String PageName)
        {
            // Enqueue only; never blocks the caller. Drops on overflow (100k cap) instead of blocking.
            Enqueue(message, PageName);
        }

        public static void WriteEventLog(String message, String PageName)
        {
            Enqueue(message, PageName);
        }

        private static void Enqueue(String message, String PageName)
        {
            try
            {
                EnsureLogWriter();
                var dt = DateTime.Now;
                // The enqueue time also picks the file, so a line logged at 10:59:59.900 goes into
                // 10.txt even if it is written after 11:00.
                _logQueue.TryAdd(new LogEntry { Folder = PageName, When = dt, Line = dt.ToString("HH:mm:ss.fff") + " | " + message });
            }
            catch { /* producer must never break the request path */ }
        }

        private static void LogWriteLoop()
        {
            var handles = new Dictionary<string, StreamWriter>();
            var lastFile = new Dictionary<string, string>();
            try
            {
                foreach (var entry in _logQueue.GetConsumingEnumerable())
                {
                    try
                    {
                        // With Seperator \ and Drive C:\, an entry at 14:05 goes to
                        // C:\TollXpert\Log\RALDALINPassValidate\<PageName>\<yyyy-MM-dd>\14.txt;
                        // the hour is not zero-padded, so 9 a.m. writes 9.txt.
                        var drive = Config.Drive == null ? @"D:\\" : Config.Drive;
                        var folder = drive + "TollXpert" + Config.Seperator + "Log" + Config.Seperator + "RALDALINPassValidate" + Config.Seperator + entry.Folder + Config.Seperator + entry.When.ToString("yyyy-MM-dd");
                        var fileName = folder + Config.Seperator + entry.When.Hour.ToString() + ".txt";
                        StreamWriter sw = null;
                        string prevFile;
                        // A new writer is opened when this folder has none yet or its target file
                        // has changed, which happens at each new hour or day; otherwise the cached
                        // writer is reused.
                        bool needRotate = !(lastFile.TryGetValue(entry.Folder, out prevFile) && prevFile == fileName)
                                          || !(handles.TryGetValue(entry.Folder, out sw) && sw != null);
                        if (needRotate)
                        {
                            if (handles.TryGetValue(entry.Folder, out sw) && sw != null) { try { sw.Flush(); sw.Dispose(); } catch { } }
                            if (!Directory.Exists(folder)) CreateDirectory(folder);
                            // Append mode keeps earlier lines when a file is reopened, and
                            // FileShare.ReadWrite lets other processes read it while it is held
                            // open.
                            var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                            sw = new StreamWriter(stream) { AutoFlush = false };
                            handles[entry.Folder] = sw;
                            lastFile[entry.Folder] = fileName;
                        }
                        // The newline goes before the text, so each file starts with an empty line
                        // and ends without a trailing newline.
                        sw.Write(Environment.NewLine);
                        sw.Write(entry.Line);
                        // With AutoFlush off, writes batch in memory and are flushed only when the
                        // queue runs dry, so bursts reach disk later.
                        if (_logQueue.Count == 0) { foreach (var h in handles.Values) { try { h.Flush(); } catch { } } }
                    }
                    catch { /* keep writer alive */ }
                }
            }
            catch { /* keep writer alive */ }
            finally { foreach (var h in handles.Values) { try { h.Flush(); h.Dispose(); } catch { } } }
        }

        public static void CreateDirectory(string Path)
        {
            try
            {
                // Creates each prefix in turn, e.g. a\b\c yields a, then a\b, then a\b\c; a
                // failing segment is skipped and the loop continues.
                string[] paths = Path.Split(Config.Seperator);
                if (paths.Length > 0)
                {
                    string path = "";
                    foreach (string item in paths)
                    {
                        try
                        {
                            path = path.Length > 0 ? path + Config.Seperator + item : item;
                            if (!Directory.Exists(path))
                                Directory.CreateDirectory(path);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static void SaveBlacklistDataToXML(string FileName, string Data, string FinalPath)
        {
            try
            {
                if (!Directory.Exists(FinalPath))
                    CreateDirectory(FinalPath);

                var FullPath = FinalPath + Config.Seperator + FileName + ".xml";
                File.WriteAllText(FullPath, Data);
            }
            catch { }
        }


        #region Encrypt & Decrypt

        private static readonly String ENCRYPTION_KEY = "ENCRYPTION_KEY_PLACEHOLDER";

        public static String Encrypt(String stringToEncrypt)
        {
            return Encrypt(stringToEncrypt, ENCRYPTION_KEY);
        }

        public static String Encrypt(String stringToEncrypt, String key)
        {
            try
            {
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                MemoryStream ms = new MemoryStream();
                CheckKey(ref key);
                des.Key = HashKey(key, des.KeySize / 8);
                // Key and IV come from the same hash of the same key, so they are identical; both
                // are 8 bytes because the DES KeySize is 64 bits.
                des.IV = HashKey(key, des.KeySize / 8);
                CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
                byte[] inputByteArray = Encoding.UTF8.GetBytes(stringToEncrypt);
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                cs.FlushFinalBlock();
                return Convert.ToBase64String(ms.ToArray());            
            }
            catch(Exception ex)
            {
                // On any failure, including a null key, the input comes back unencrypted.
                return stringToEncrypt;
            }
        }

        public static String Decrypt(String stringToDecrypt)
        {
            return Decrypt(stringToDecrypt, ENCRYPTION_KEY);
        }

        public static String Decrypt(String stringToDecrypt, String key)
        {
            try
            {
              DESCryptoServiceProvider des = new DESCryptoServiceProvider();
              MemoryStream ms = new MemoryStream();
              CheckKey(ref key);
              des.Key = HashKey(key, des.KeySize / 8);
              des.IV = HashKey(key, des.KeySize / 8);
              CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
              byte[] inputByteArray = Convert.FromBase64String(stringToDecrypt);
              cs.Write(inputByteArray, 0, inputByteArray.Length);
              cs.FlushFinalBlock();
              Encoding encoding = Encoding.UTF8;
              return encoding.GetString(ms.ToArray());
              
            }
            catch (Exception ex)
            {
                // On failure, such as input that is not Base64 or was made with another key, the
                // exception's text is returned in place of plaintext.
                return ex.ToString();
            }
        }

        private static void CheckKey(ref string keyToCheck)
        {
            // Longer keys are cut to 8 characters, so keys sharing their first 8 characters behave
            // identically; a 3-character key gets ENCRYPTION_KEY[3] through [7] appended. A null
            // key throws here.
            keyToCheck = keyToCheck.Length > 8 ? keyToCheck.Substring(0, 8) : keyToCheck;
            if (keyToCheck.Length < 8)
            {
                for (int i = keyToCheck.Length; i < 8; i++)
                    keyToCheck += ENCRYPTION_KEY[i];
            }
        }

        private static byte[] HashKey(string key, int length)
        {
            SHA1CryptoServiceProvider sha1CryptoServiceProvider = new SHA1CryptoServiceProvider();
            byte[] btKey = Encoding.UTF8.GetBytes(key);
            byte[] hash = sha1CryptoServiceProvider.ComputeHash(btKey);
            byte[] truncateHash = new byte[length];
            Array.Copy(hash, 0, truncateHash, 0, length);
            return truncateHash;
        }
        #endregion
    }
}
