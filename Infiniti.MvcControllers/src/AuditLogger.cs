/*
 * Writes audit records through NLog, each carrying the UTC time, IP address, user GUID, user name
 * and extra details as event properties. SetupLogger must run before any logging call, because it
 * is the only place that assigns the logger, and it also points the database target named "Logger"
 * at the application's SQL connection. Events are written only while auditing is enabled in the
 * global options. LogEvent reads the web request, while LogAdhocEvent takes every value as a
 * parameter for use outside one.
 */
using Intelledox.Controller;
using System;
using System.Web;
using System.Diagnostics.CodeAnalysis;

namespace Infiniti.MvcControllers
{
    [ExcludeFromCodeCoverage]
    public class AuditLogger
    {
        private static NLog.Logger m_Logger;

        #region Properties
        public static string AppName
        {
            get;
            set;
        } 
        #endregion

        #region Configuration methods
        public static void SetupLogger()
        {
            m_Logger = NLog.LogManager.GetCurrentClassLogger(); //fetch the instance here!

            var config = NLog.LogManager.Configuration;

            // The cast throws if NLog's configuration has no target named "Logger" or that target
            // is not a database target.
            var databaseTarget = (NLog.Targets.DatabaseTarget)config.FindTargetByName("Logger");
            databaseTarget.ConnectionString = ApplicationSettings.SqlConn;

            // tell NLog to reload the configuration
            NLog.LogManager.ReconfigExistingLoggers();
        }
        #endregion

        #region Log Events
        public static void LogEvent(string message, string extraDetails)
        {
            LogEvent(UserSettings.UserGuid, message, extraDetails);
        }

        public static void LogEvent(Guid userGuid, string message, string extraDetails)
        {
            if (GlobalOptionsController.GetEnableAuditing(false))
            {
                var logEvent = new NLog.LogEventInfo(NLog.LogLevel.Info, "", message);
                logEvent.Properties["dateCreatedUtc"] = DateTime.UtcNow;
                logEvent.Properties["ipAddress"] = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
                logEvent.Properties["userGuid"] = userGuid;
                // An empty GUID skips the user lookup, so the event then has no userName property.
                if (userGuid != Guid.Empty)
                {
                    logEvent.Properties["userName"] = UserController.GetUser(userGuid).Username;
                }
                logEvent.Properties["extraDetails"] = extraDetails;
                m_Logger.Log(logEvent);
            }
        }

        public static void LogAccessDeniedEvent()
        {
            // Records the full request URL as the extra details.
            LogEvent("Access Denied", "URL: " + HttpContext.Current.Request.Url.ToString());
        }

        /// <summary>
        /// Logs events which can be used when we don't have a web context (eg task object)
        /// </summary>
        /// <param name="ipaddress"></param>
        /// <param name="userGuid"></param>
        /// <param name="userName"></param> 
        /// <param name="message"></param>
        /// <param name="extraDetails"></param>
        public static void LogAdhocEvent(string ipaddress, Guid userGuid, string userName, string message, string extraDetails)
        {
            if (GlobalOptionsController.GetEnableAuditing(false))
            {
                var logEvent = new NLog.LogEventInfo(NLog.LogLevel.Info, "", message);
                logEvent.Properties["dateCreatedUtc"] = DateTime.UtcNow;
                logEvent.Properties["ipAddress"] = ipaddress;
                logEvent.Properties["userGuid"] = userGuid;
                logEvent.Properties["userName"] = userName;
                logEvent.Properties["extraDetails"] = extraDetails;
                m_Logger.Log(logEvent);
            }
        } 
        #endregion
    }
}
