using System;
using Eiba.Interop.EibaLog;
namespace FalconEibnetEdi
{
	public class StaticLog
	{
		private ILog _log = null;

		public StaticLog()
		{
		}

		~StaticLog()
		{
			if( _log != null )
			{
				_log = null;
			}
		}
		/// <summary>
		/// Errors are dropped silently when no logging component could be created.
		/// </summary>
		public void LogError(string text)
		{
			if( LoggingEnabled )
			{
				Log.ErrorLog(text);
			}
		}

		public void LogError(Exception ex)
		{
			if( LoggingEnabled )
			{
				Log.ErrorLog("Source(" + ex.Source + ") Message:" + ex.Message + " " + ex.StackTrace);
			}
		}

		public bool InfoLogOn
		{
			// IsLogOn is an integer flag; any nonzero value enables info logging.
			get { return LoggingEnabled && (Log.IsLogOn != 0); }
		}

		public void LogInfo(string text)
		{
			if ( LoggingEnabled && InfoLogOn )
			{
				Log.Log(text);
			}
		}

		private bool LoggingEnabled
		{
			get { return Log != null; }
		}

		public ILog Log
		{
			get
			{
				// A failed creation or initialisation leaves _log null, so every later access retries
				// creation and LoggingEnabled stays false until one succeeds.
				if( _log == null )
				{
					lock (this)
					{
						try
						{
							ILog log = new EibaLogClass();
							log.Initialize(0, "FalconEibnetEdi");
							_log = log;
						}
						catch (Exception)
						{
							// logging must never let the client fail
						}
					}
				}
				return _log;
			}
		}
	}
}
