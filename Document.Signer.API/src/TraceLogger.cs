/*
 * Appends timestamped messages to a log file in the application's base directory. The exception
 * helpers format an exception chain, including its data entries and nested inner exceptions, into
 * text for that log. Each Log call opens, writes and closes the file, so nothing stays open
 * between calls. Every failure inside these methods is swallowed, so logging never throws to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

// use for signer api
namespace Document.Signer.API
{
    public class TraceLogger
    {

        /// <summary>
        /// Shared across all calls and reassigned on each Log call; the synchronized Log is the
        /// only method that touches it.
        /// </summary>
        private static StreamWriter sw = null;

        private const string TRACE_FILE = "DocumentSigner.log";

        // One caller at a time uses the shared writer and the file.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static void Log(string message)
        {

            try
            {
                // Opens in append mode, so earlier entries are kept and a missing file is created.
                // Every entry is a timestamp, the message and a separator line.
                sw = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TRACE_FILE), true);
                sw.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
                sw.WriteLine(message);
                sw.WriteLine("----------------------------------------------------------------------------------");
            }
            catch { }
            finally
            {
                // Closing in finally flushes the entry and releases the file, so the next call or
                // another process can open it.
                if (sw != null)
                    sw.Close();
            }
        }

        public static void LogException(Exception ex)
        {
            try
            {
                Log(GenerateExceptionString(ex, 0));
            }
            catch
            { }
        }

        public static void LogException(string type, Exception ex)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Type of exception: " + type);
                sb.AppendLine(GenerateExceptionString(ex, 0));
                Log(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Each nesting level is indented by one more tab than its parent. The outer exception has
        /// no tabs, its inner exception has one, and that one's inner exception has two. A null
        /// exception gives an empty string.
        /// </summary>
        public static string GenerateExceptionString(Exception ex, int IdentSize)
        {
            if (ex == null) return string.Empty;

            string identStr = string.Empty;
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < IdentSize; i++)
                identStr = identStr + "\t";

            if (ex.GetType() != null)
                sb.AppendLine(identStr + "Type: " + ex.GetType().ToString());
            sb.AppendLine(identStr + "Message: " + ex.Message);
            sb.AppendLine(identStr + "Source (Application or DLL): " + ex.Source);
            if (ex.TargetSite != null)
                sb.AppendLine(identStr + "Method that throws exception: " + ex.TargetSite.ToString());

            if (!string.IsNullOrEmpty(ex.StackTrace))
            {
                sb.AppendLine(identStr + "Stack trace:");
                sb.AppendLine(identStr + "\t" + ex.StackTrace);
            }

            if (ex.HelpLink != string.Empty && ex.HelpLink != null)
                sb.AppendLine(identStr + "Help link: " + ex.HelpLink);

            // Every Data entry goes on its own line. A null key or value is written as empty text
            // instead of throwing.
            if (ex.Data.Count > 0)
            {
                sb.AppendLine(identStr + "Data: ");
                foreach (object key in ex.Data.Keys)
                {
                    sb.AppendFormat(identStr + "\tKey: {0}", key == null ? string.Empty : key.ToString());
                    sb.AppendFormat(identStr + " Value: {0}", ex.Data[key] == null ? string.Empty : ex.Data[key].ToString());
                    sb.AppendLine();
                }
            }

            // Recursion ends at the first exception with no inner exception; that level prints an
            // empty "Inner exception:" line.
            sb.AppendLine(identStr + "Inner exception: " + (ex.InnerException == null ? string.Empty : GenerateExceptionString(ex.InnerException, IdentSize + 1)));
          
            return sb.ToString();
        }
    }
}
