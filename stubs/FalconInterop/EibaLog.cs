// Stand-in for the host program's log component (not part of this product), namespace Eiba.Interop.EibaLog.
// Writes each line to standard error; info logging is on while the environment variable EIBA_LOG_ON is "1".
using System;

namespace Eiba.Interop.EibaLog
{
    public interface ILog
    {
        void Initialize(int nType, string sName);
        void ErrorLog(string sText);
        void Log(string sText);
        int IsLogOn { get; }
    }

    public class EibaLogClass : ILog
    {
        private string _name = "";

        public void Initialize(int nType, string sName)
        {
            _name = sName ?? "";
        }

        public void ErrorLog(string sText)
        {
            Console.Error.WriteLine(_name + " ERROR: " + sText);
        }

        public void Log(string sText)
        {
            Console.Error.WriteLine(_name + " INFO: " + sText);
        }

        /// <summary>1 when EIBA_LOG_ON is "1" (read on every call), else 0.</summary>
        public int IsLogOn
        {
            get { return Environment.GetEnvironmentVariable("EIBA_LOG_ON") == "1" ? 1 : 0; }
        }
    }
}
