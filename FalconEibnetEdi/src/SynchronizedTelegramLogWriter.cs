using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace FalconEibnetEdi
{
	/// <summary>
	/// This log mirrors the EibaLogging mechanism. The telegrams are logged in a separate file.
	/// The filename contains the ptr to the EibnetConnector object. This ptr represents the access handle (solely one
	/// access handle per EIB watcher process although the log mechanism does not matter the EIB interface which is accessed)
	/// Logging does not depend on the existence of a log filter since only the log mechanism needs to be available.
	/// (In opposite to the normal logging where type logging is applied)
	/// </summary>
	public class SynchronizedTelegramLogWriter
	{
		private string _filename = "C:\\";
		private Mutex  _mutex    = null;

		public SynchronizedTelegramLogWriter(EibnetConnector connector)
		{
			IntPtr theIUnknown = new IntPtr(0);
			try
			{
				try
				{
					// If the key or value is missing, the filename falls back to the drive root,
					// or to just a backslash when the value is absent.
					RegistryKey lmKey = Registry.LocalMachine.OpenSubKey("Software\\Eiba s.c.\\EibaLog");
					_filename = (string) lmKey.GetValue("LogfileDir");
					_filename += "\\";
					lmKey.Close();
				}
				catch( Exception )
				{
				}

				theIUnknown = Marshal.GetIUnknownForObject(connector);

				// Eight hex digits of the COM identity pointer (its low 32 bits on a 64-bit runtime)
				// give one file per connector object, e.g. Telegrams_0012ab40.hlg.
				_filename += String.Format("Telegrams_{0}.hlg",
					unchecked((uint)theIUnknown.ToInt64()).ToString("x8"));

				// create a systemwide unique name for the mutex
				// by replacing the backslash with a slash
				// it's less error prone to parse the path string
				// prefixed by EIBA-fsync-

				string mutexPath = _filename.Replace("\\","/");
				// Mutex names treat backslash as a namespace separator, so slashes keep the path
				// usable in the name.
				string mutexName = String.Format("EIBA-fsync-{0}", mutexPath);
				_mutex = new Mutex( false, mutexName );
			}
			finally
			{
				if( theIUnknown != IntPtr.Zero )
				{
					Marshal.Release( theIUnknown );
				}
			}
		}

		public void Append(string text)
		{
			try
			{
				// acquire and hold a systemwide mutex lock
				if (_mutex.WaitOne(1000, true))
				{
					StreamWriter fs = null;
					try
					{
						fs = new StreamWriter(new FileStream(_filename,FileMode.Append));
						fs.BaseStream.Seek(0, System.IO.SeekOrigin.End);
						fs.WriteLine(text);
					}
					finally
					{
						if( fs != null )
						{
							fs.Close();
						}

						// release the systemwide mutex lock
						_mutex.ReleaseMutex();
					}
				}
			}
			catch (AbandonedMutexException)
			{
				// the wait took over the mutex that an ended writer left behind: hand it on
				_mutex.ReleaseMutex();
			}
			catch (Exception )
			{
				// logging must never let the client fail
			}
		}
	}
}
