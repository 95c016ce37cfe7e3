/*
 * Static helpers for the mailer service. WriteLog appends timestamped lines to an hourly text file
 * in a Logs folder under the current directory, and DbInsertLogsAsync sends a log row through the
 * InsertLog stored procedure. Extension methods convert loosely typed values into float, decimal,
 * string or int. The class holds no state: each file write opens, appends to and closes its file
 * within the one call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using MELVINIXCommonLib;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Diagnostics;
using System.Text.Json;
using System.Data.Common;
using System.Collections.Concurrent;
using Dapper;
using System.Threading.Tasks;
using MELVINIX.TP.Services;
using Grpc.Net.Client;
using Tpservices;
using static MELVINIX.TP.Services.ActivityLogger;
using static System.Net.Mime.MediaTypeNames;
using MELVINIX.Telemetry.ActivityLogger;
using Microsoft.Extensions.Configuration;

namespace MELVINIXMailerService
{
    public interface ICryptographyService
    {

        void WriteLog(String text);
        void WriteLogAsEvent(string message, EventLogEntryType eventType);
    }

    public enum ConnectionTypeEnum
    {
        None,
        Entity,
        LiveDB
        
    }

    public static class Common
    {
        #region logs and utility method
        public static async Task DbInsertLogsAsync(string Module, string message)
        {
            await DBUtility.ExecuteStoredProcedureAsync
                                        (   ConnectionTypeEnum.LiveDB.ToString(),
                                            "InsertLog",
                                           CommonFunction.CreateCommandParameter("@ModuleName", DbType.String, Module),
                                           CommonFunction.CreateCommandParameter("@logMessage", DbType.String, message)

                               );
        }

        

        public static void WriteLog(string text)
        {
            if (text == null) return;

            var logFileName = "Logs";
            var logFolder = Path.Combine(Directory.GetCurrentDirectory(), logFileName);
            // The hh specifier is the 12-hour clock, so entries written at 1 a.m. and at 1 p.m. on
            // the same day go into the same file.
            var fileName = DateTime.Now.ToString("yyyy-MM-dd-hh") + ".txt";

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            var path = Path.Combine(logFolder, fileName);
            using (var sw = new StreamWriter(path, true))
            {
                sw.WriteLine("[{0}] {1}", DateTime.Now, text);
            }
        }

        public static void WriteLog(object entity)
        {
            if (entity == null) return;

            var entityString = JsonSerializer.Serialize(entity);

            WriteLog(entityString);
        }

        #endregion

        #region Method to Get Strong type data 
        /// <summary>
        /// True only for text that int.TryParse accepts. For example, "42" and "-7" pass, while
        /// null, "1.5" and "3000000000" (above int.MaxValue) fail.
        /// </summary>
        public static bool IsNumeric(string? text)
        {
            return int.TryParse(text, out _);
        }

        /// <summary>
        /// Convert.ToSingle turns null into 0 and throws for values it cannot convert. The zero
        /// test also maps negative zero to a plain 0.
        /// </summary>
        public static float AsFloat(this object data)
        {
            return Convert.ToSingle(data) == 0 ? 0 : Convert.ToSingle(data);
        }

        public static decimal AsDecimal(this object data)
        {
            return Convert.ToDecimal(data);
        }

        public static String AsString(this object data)
        {
            return data == null ? "" : Convert.ToString(data);
        }

        /// <summary>
        /// Null gives 0, and non-integer text or values outside the int range throw. A double is
        /// rounded to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int AsInt(this object data)
        {
            return Convert.ToInt32(data);
        }

        /// <summary>
        /// Tests only for null, so an empty string or DBNull.Value still counts as existing.
        /// </summary>
        public static bool DataExists(object data)
        {
            if (data == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        
        #endregion
    }
}
