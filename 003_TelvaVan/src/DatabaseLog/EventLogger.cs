/*
 * Writes log messages as rows in the GARLADORServiceLog table through a parameterized INSERT,
 * storing text, status and step, where status and step are enum names. One overload uses the
 * connection string set by Initialise, and the other takes a connection string on each call. If
 * the insert fails, the entry goes to the Windows event log under a fixed source with event ID
 * 2222. logDTO carries the message, status and step between callers and the logger.
 */
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System;
using System.Diagnostics;

namespace DatabaseLog
{
    public class EventLogger
    {
        public bool logReady
        {
            get
            {
                return LogReady;
            }
        }

        private string EventLogName = "GARLADOR";
        private string SourceName = "GARLADOR";
        private EventLog GARLADORServiceLog = new EventLog();
        private bool LogReady = false;
        private static int count = 1;
        private string ConnectionString = "";

        public EventLogger()
        {

        }

        /// <summary>
        /// Must run before the single-argument LogEvent. With the default "" connection string,
        /// opening fails, and that entry goes to the event log instead.
        /// </summary>
        public void Initialise(string inConnection)
        {
            ConnectionString = inConnection;
        }

        /// passes to DatabaseLog to log in DB
        public void LogEvent(logDTO logObj)
        {
            // Empty messages are dropped without logging; this check doesn't catch a null message.
            if (logObj.messageString == "") 
                return;
            StringBuilder sb = new StringBuilder();

            try {
                DataTable dt = new DataTable();
                string _strsql = "insert into [dbo].[GARLADORServiceLog] (logText, logID, logSource) values (@logText, @logID, @logSource)";
                using (SqlConnection conn = new SqlConnection(ConnectionString)) {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(_strsql, conn)) {
                        // Allows up to 300 seconds for the insert before the command times out.
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@logText", logObj.messageString);
                        // Enums are stored by name, so the default status LogType.Failure is
                        // written as "Failure".
                        cmd.Parameters.AddWithValue("@logID", logObj.status.ToString());
                        cmd.Parameters.AddWithValue("@logSource", logObj.step.ToString());
                        using (SqlDataReader rdr = cmd.ExecuteReader()) {
                            dt.Load(rdr);
                        }
                    }
                }
            }
            catch (Exception ex) {
                // If writing to the event log also fails, for example because the source can't be
                // used, the inner catch sends both error messages and the log text to Trace, so
                // this overload doesn't throw from its fallback.
                EventLog Log = new EventLog();
                Log.Source = "Mellavex";
                try {
                    Log.WriteEntry(ex.Message + "Could not insert record into GARLADORServiceLog for:\n" + logObj.messageString, EventLogEntryType.Error, 2222);
                }
                catch (Exception logEx) {
                    Trace.WriteLine(logEx.Message + " " + ex.Message + "Could not insert record into GARLADORServiceLog for:\n" + logObj.messageString);
                }
                Log.Close();
                Log = null;
            }
        }

        /// passes to DatabaseLog to log in DB
        public void LogEvent(logDTO logObj, string inConnectionStr)
        {
            // Uses the given connection string instead of the one from Initialise. Unlike the
            // other overload, an exception thrown while writing the event log fallback isn't
            // caught and reaches the caller.
            if (logObj.messageString == "")
                return;
            StringBuilder sb = new StringBuilder();
            try {
                DataTable dt = new DataTable();
                string _strsql = "insert into [dbo].[GARLADORServiceLog] (logText, logID, logSource) values (@logText, @logID, @logSource)";
                using (SqlConnection conn = new SqlConnection(inConnectionStr)) {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(_strsql, conn)) {
                        cmd.CommandTimeout = 300;
                        cmd.Parameters.AddWithValue("@logText", logObj.messageString);
                        cmd.Parameters.AddWithValue("@logID", logObj.status.ToString());
                        cmd.Parameters.AddWithValue("@logSource", logObj.step.ToString());
                        using (SqlDataReader rdr = cmd.ExecuteReader()) {
                            dt.Load(rdr);
                        }
                    }
                }
            }
            catch (Exception ex) {
                EventLog Log = new EventLog();
                Log.Source = "Mellavex";
                Log.WriteEntry(ex.Message + "Could not insert record into GARLADORServiceLog for:\n" + logObj.messageString, EventLogEntryType.Error, 2222);
                Log.Close();
                Log = null;
            }
        }
    }

    /// <summary>
    /// Holds one log entry for LogEvent, whose step and status are stored by their enum names.
    /// </summary>
    public class logDTO
    {
        private string messageText;
        private LogType logStatusValue;
        private StepType logStepValue;

        public string messageString
        {
            get => messageText;
            set => messageText = value;
        }

        public LogType status
        {
            get => logStatusValue;
            set => logStatusValue = value;
        }

        public StepType step
        {
            get => logStepValue;
            set => logStepValue = value;
        }

        /// <summary>
        /// The status parameter comes last and defaults to LogType.Failure, so callers that pass
        /// only text and step log a failure.
        /// </summary>
        public logDTO(string entryTxt, StepType logStep, LogType logStatus = LogType.Failure)
        {
            messageString = entryTxt;
            status = logStatus;
            step = logStep;
        }
    }
}
