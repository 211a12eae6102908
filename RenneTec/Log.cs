/*
 * Sends formatted messages either to the Windows event log or to a daily text file, depending on a
 * static flag that init sets. The i, w and e methods read that flag and pass their level on.
 * writeLog serializes appends under a lock and sends any exception to Trace instead of throwing.
 * writeEvent registers its event source if it does not exist yet and then writes the entry.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace RenneTec
{
    static public class Log
    {
        /// <summary>
        /// Starts as true, so until init is called every message goes to the event log.
        /// </summary>
        static private bool m_UseWindowsEventLog = true;
        static readonly object m_LockObject = new object();

        /// <summary>
        /// Switches the destination for all later i, w and e calls.
        /// </summary>
        public static void init(bool WriteWindowsEventLog)
        {
            m_UseWindowsEventLog = WriteWindowsEventLog;
        }

        public static void writeLog(String level, String fmt, params Object[] args)
        {
            lock(m_LockObject)
            {
                try
                {
                    // Uses the working directory at call time, so the file goes wherever the
                    // process is currently running from.
                    String LogFolder = Directory.GetCurrentDirectory();
                    String ModName = AppDomain.CurrentDomain.FriendlyName;
                    // The file name is stamped with the day, so each day's lines share one file.
                    String LogFile = Path.Combine(LogFolder, ModName + DateTime.Now.ToLocalTime().ToString("yyyyMMdd") + ".log");
                    DateTime tm = DateTime.Now.ToLocalTime();
                    // A fmt that refers to more arguments than were passed throws FormatException,
                    // which the final catch sends to Trace, so that line is dropped.
                    File.AppendAllText(LogFile, level + " " + tm.ToString("yyyyMMdd HH:mm:ss.fff") + ": " + String.Format(fmt, args) + "\n");
                }
                // These exceptions are ignored, if file is invalid or perms are wrong, need to spit it out to the debugger window
                catch (UnauthorizedAccessException  ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                catch (System.IO.IOException        ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                catch (System.Security.SecurityException ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                catch (System.ArgumentException     ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                catch (System.Exception             ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
                finally
                {
                }
            }
        }

        public static void writeEvent(EventLogEntryType level, String fmt, params Object[] args)
        {
            string loggerName = "Obsalin Service Reporting";
            string sourceName = "ObsalinServiceReporting-APIs";
            int   eventID    = 1100;
            short categoryID = 1;
            // Unlike writeLog, nothing here catches exceptions, so a failure in source lookup,
            // creation or writing reaches the caller.
            if (EventLog.SourceExists(sourceName))
                loggerName = EventLog.LogNameFromSourceName(sourceName, ".");
            else
                EventLog.CreateEventSource(sourceName, loggerName);
            // write to event log
            using (EventLog eventLog = new EventLog())
            {
                eventLog.Source = sourceName;
                eventLog.Log    = loggerName;
                // Every entry gets event id 1100 and category 1; only the level and text vary.
                eventLog.WriteEntry(String.Format(fmt, args), level, eventID, categoryID);
            }
        }

        static public void i(String fmt, params Object[] args)
        {
            if (m_UseWindowsEventLog) writeEvent(EventLogEntryType.Information, fmt, args);
            else                      writeLog("INFO", fmt, args);
        }

        static public void w(String fmt, params Object[] args)
        {
            if (m_UseWindowsEventLog) writeEvent(EventLogEntryType.Warning, fmt, args);
            else                      writeLog("WARN", fmt, args);
        }

        static public void e(String fmt, params Object[] args)
        {
            // The trailing space pads "ERR" to four characters, matching INFO and WARN so file
            // columns line up.
            if (m_UseWindowsEventLog) writeEvent(EventLogEntryType.Error, fmt, args);
            else                      writeLog("ERR ", fmt, args);
        }
    }
}
