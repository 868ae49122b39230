using System;
using System.Net;

namespace Cyteza.Auxiliary
{
    /// <summary>
    /// Log support of a connection object: forwards each line to the subscribers of its events.
    /// With no subscriber, nothing is logged.
    /// </summary>
    public class CytezaLogHelper
    {
        /// <summary>
        ///  Called for each info log line.
        /// </summary>
        public delegate void InfoLogHandler(string sInfoLog);

        /// <summary>
        ///  Called for each error log line.
        /// </summary>
        public delegate void ErrorLogHandler(string sErrorLog);

        /// <summary>
        ///  Receives the info log lines.
        /// </summary>
        public event InfoLogHandler OnInfoLog;

        /// <summary>
        ///  Receives the error log lines.
        /// </summary>
        public event ErrorLogHandler OnErrorLog;

        /// <summary>
        ///  <see langword="true"/> if anybody listens to info log lines.
        /// </summary>
        public bool IsInfoLogEnabled()
        {
            return OnInfoLog != null;
        }

        /// <summary>
        ///  <see langword="true"/> if anybody listens to error log lines.
        /// </summary>
        public bool IsErrorLogEnabled()
        {
            return OnErrorLog != null;
        }

        /// <summary>
        ///  Hands an info line to the subscribers.
        /// </summary>
        public void InfoLog(string sInfoLog)
        {
            InfoLogHandler handler = OnInfoLog;
            if (handler != null)
                handler(sInfoLog);
        }

        /// <summary>
        ///  Hands an error line to the subscribers.
        /// </summary>
        public void ErrorLog(string sErrorLog)
        {
            ErrorLogHandler handler = OnErrorLog;
            if (handler != null)
                handler(sErrorLog);
        }
    }

    /// <summary>
    /// Named log writer; the lines go to the trace listeners of the process.
    /// </summary>
    public class CytezaLogWriter
    {
        protected string m_sName;

        public CytezaLogWriter(string sName)
        {
            m_sName = sName;
        }

        public void LogInfo(string sText)
        {
            System.Diagnostics.Trace.WriteLine(m_sName + " INFO: " + sText);
        }

        public void LogError(string sText)
        {
            System.Diagnostics.Trace.WriteLine(m_sName + " ERROR: " + sText);
        }
    }

    /// <summary>
    /// Small helpers shared by the connection classes.
    /// </summary>
    public class CytezaAux
    {
        /// <summary>
        ///  <see langword="true"/> only on Windows 95, 98, ME and NT 4, which lack the native address lookup.
        /// </summary>
        public static bool Is95NT()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform == PlatformID.Win32Windows)
                return true;
            return (os.Platform == PlatformID.Win32NT) && (os.Version.Major < 5);
        }

        /// <summary>
        ///  The endpoint as "address:port".
        /// </summary>
        public static string GetEndpointString(IPEndPoint ep)
        {
            return ep.Address + ":" + ep.Port;
        }
    }
}
