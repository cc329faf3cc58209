/*
 * Appends one event_log row per call, stamped with the current UTC time and storing the level's
 * enum name as text.
 */
using System;
using Intelledox.Model;

namespace Intelledox.Controller
{
    /// <summary>
    /// Writes the application's event log.
    /// </summary>
    public static class EventLogController
    {
        public static void Log(string message, EventLevel level)
        {
            Db.Execute("insert into event_log (date_created_utc, level, message) values (@p0, @p1, @p2)", DateTime.UtcNow, level.ToString(), message);
        }
    }
}
