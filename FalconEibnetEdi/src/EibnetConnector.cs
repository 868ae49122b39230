using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections;
using System.Net;

using stdole;

using Cyteza.Auxiliary;
using Cyteza.cEMI;
using Cyteza.EibnetIp;
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.DeviceManagementImpl;
using Cyteza.EibnetIp.CoreImpl;

using Eiba.Interop.EibaLog;
using Eiba.Interop.FalconInterfaces;
using Eiba.Interop.FalconInternalInterfaces;

namespace FalconEibnetEdi
{
	/// <summary>
	/// Summary description for EibnetConnector.
	/// </summary>
	public partial class EibnetConnector
		: IEdi, IEdiCustom2, IEdiCustom, IEdiInfo, UCOMIConnectionPointContainer, UCOMIConnectionPoint, IEdiDiagnostic, IEdiConnector, IEdiConfig
	{
		#region Constants

		const int EibServicePcSetValueReq = 0xA6; //166
		const int EibServicePcGetValueReq = 0xAC; //172

		const int EibServicePcGetValueConf = 0xAB; //171

		const int EibServiceLDataReq		= 0x11; // L_Data.Req		req
		const int EibServiceLDataConf		= 0x2E; // L_Data.Conf		conf

		const int EibServiceLSysBroadcastReq	= 0x4C; //L_SysBroadcast.Req
		const int EibServiceLSysBroadcastConf	= 0x15; //L_SysBroadcast.Conf

		const uint FALCON_E_OPEN_IN_DIFFERENT_LAYER	= 0xC0042A41;
		const uint FALCON_E_NOCONNECTION			= 0xC0042A10;

		const uint FALCON_E_HOST_NOT_FOUND			= 0xC0042A4C; //E_HOST_NOT_FOUND;

		const int nDefaultDiagQueueSize = 50;
		#endregion

		bool bRawMode = false;

		int nOpenedCount = 0;
		int nDriverOpenedCount = 0;
		int lLocalIndividualAddress = 0;

		CTunnelingConnection conGateway = null;
		StaticLog _log = new StaticLog();
		string sOpenParameters;

		AutoResetEvent evConfirm = new AutoResetEvent(false);

		byte[] emi2TelSent = null;

		public delegate void NewMessageDelegate(FalconMessage msg);
		NewMessageDelegate NewMessageEvent = null;

		AutoResetEvent evClientSink = new AutoResetEvent(false);
		ArrayList lstTelegramsToEvent = ArrayList.Synchronized(new ArrayList());

		Thread threadClientSink = null;
		ArrayList lstDiagTelegrams = ArrayList.Synchronized(new ArrayList(nDefaultDiagQueueSize));


		SynchronizedTelegramLogWriter _telegramWriter;

		/// <summary>
		/// Parse an EDI open string into a KNXNET/IP HPAI structure
		/// containing IP address and port.
		/// </summary>
		/// <param name="sParams">EDI open string</param>
		/// <returns>A KNXNET/IP HPAI structure</returns>
		/// <remarks>
		///	Parameterstring looks like this:
		///	;'Gateway';"1";"0";"'192.168.2.2'";"3671"
		///	I.e., semicolon, identifier "Gateway" in single quotes, two parameters "1", "0" in double quotes
		///	and than two host parameters IP or hostname in single quotes, with port, also in single quotes.
		/// </remarks>
		public static CIpv4Hpai CheckOpenParams(string sParams)
		{
			StaticLog _log = new StaticLog();

			_log.LogInfo("Parsing ParamString \"" + sParams + "\"");

			try
			{
				// The first quoted token is the identifier. The second is the host and the third
				// is the port; the double-quoted parameters are skipped.
				int start1 = sParams.IndexOf('\'');
				int end1 = sParams.IndexOf('\'', start1 + 1);

				int start2 = sParams.IndexOf('\'', end1 + 1);
				int end2 = sParams.IndexOf('\'', start2 + 1);

				int start3 = sParams.IndexOf('\'', end2 + 1);
				int end3 = sParams.IndexOf('\'', start3 + 1);

				// end values of -1 mean an unmatched quote. Such a string falls through to the
				// ArgumentException at the end.
				if (start1 >= 0 && end1 > 0 &&
					start2 >= 0 && end2 > 0 &&
					start3 >= 0 && end3 > 0)
				{
					string hostname = sParams.Substring(start2 + 1, end2 - start2 - 1);
					_log.LogInfo("  IP address or host name: \"" + hostname + "\"");

					string sPort = sParams.Substring(start3 + 1, end3 - start3 - 1);
					_log.LogInfo("  Port: \"" + sPort + "\"");

					ushort port = Convert.ToUInt16(sPort, 10);
					_log.LogInfo("  Port number: " + port);

					IPAddress ip;
					try
					{
						// A literal IP address is tried first; only when parsing fails is the name
						// resolved through DNS.
						ip = IPAddress.Parse(hostname);
						_log.LogInfo("  IP address: " + ip);

						return new CIpv4Hpai(ip, port);
					}
					catch
					{
					}

				    try
				    {
				        _log.LogInfo("  host name: \"" + hostname + "\"");
				        IPHostEntry ihe = Dns.GetHostByName(hostname);
				        // Only the first resolved address is used.
				        ip = ihe.AddressList[0];
						_log.LogInfo("  IP address: " + ip);

						return new CIpv4Hpai(ip, port);
				    }
                    catch (Exception ex)
					{
                        _log.LogError(ex);
						// A resolution failure throws FALCON_E_HOST_NOT_FOUND. The outer catch
						// below catches it too, so the caller receives an ArgumentException
						// instead.
						ThrowHResult(FALCON_E_HOST_NOT_FOUND);
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}

			_log.LogError("Illegal ParamString: \"" + sParams + "\"");
			throw new ArgumentException();
		}

		/// <summary>
		/// Convert EDI layer to CYTEZANet/IP layer
		/// </summary>
		/// <param name="FalconLayer">EDI layer</param>
		/// <returns>KNXnet/IP layer</returns>
		private TunnelingCytezaLayer ConvertLayer(Layer FalconLayer)
		{
			// LinkLayer is the default. Every EDI layer other than NetworkMonitoring and LinkLayer
			// is rejected.
			TunnelingCytezaLayer layerRet = TunnelingCytezaLayer.LinkLayer;
			switch (FalconLayer)
			{
				case Layer.NetworkMonitoring:
					layerRet = TunnelingCytezaLayer.Monitor;
					break;
				case Layer.LinkLayer:
					break;
				default:
					throw new ArgumentException();
			}
			return layerRet;
		}


		/// <summary>
		/// Event on receiving Cemi telegram from CYTEZANet/IP gateway
		/// </summary>
		public event NewMessageDelegate NewMessage
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add	{
				NewMessageEvent += value;
			}
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove{
				NewMessageEvent -= value;
			}
		}


		/// <summary>
		/// unblocks event thread for events from the CYTEZANet/IP gateway
		/// </summary>
		void ClientEventSinkThread()
		{
			StaticLog _log = new StaticLog();

			try
			{
				while (true)
				{
					evClientSink.WaitOne();
					// The inner loop drains the whole queue on each wake-up. Because the event is
					// auto-reset, several Set calls that arrive before WaitOne coalesce into a
					// single wake-up.
					while (lstTelegramsToEvent.Count > 0)
					{
						FalconMessage msgFalcon = (FalconMessage)lstTelegramsToEvent[0];
						lstTelegramsToEvent.RemoveAt(0);
						// The delegate is copied to a local so that Advise or Unadvise on another
						// thread cannot null it between the check and the call. Telegrams dequeued
						// while no client is advised are discarded.
						NewMessageDelegate d = NewMessageEvent;
						if (d != null)
						{
							// The diagnostic name is taken from byte 1, the message code of the
							// EMI frame. Byte 0 holds the length.
							EibService eibService = (EibService)msgFalcon.rMessage.MsgData[1];
							_log.LogInfo("NewMessage: " + msgFalcon.eService.ToString() + "; Data[0] = " + eibService.ToString());
							d(msgFalcon);
						}
					}
				}
			}
			catch (ThreadAbortException)
			{
				_log.LogInfo("ClientEventSinkThread aborted");
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}


		/// <summary>
		/// Event handler for receiving Raw telegram from CYTEZANet/IP gateway
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="Telegram"></param>
		void OnGwReceiveData(CEibnetIpConnection Source, cEmiTelegram Telegram)
		{
			try
			{
				FalconMessage msgFalcon = new FalconMessage();
				msgFalcon.cMessageLength = Convert.ToByte(Marshal.SizeOf(typeof(FalconMessage)));
				msgFalcon.eService = FalconService.Confirm; //not used in EdiCustom2
				byte[] Emi2Frame;
				if (bRawMode == false)
				{
					Emi2Frame = Telegram.GetEmi2Frame();
				}
				else
				{
					Emi2Frame = Telegram.Data;
				}
				// The frame is always 36 bytes. A received frame longer than 36 bytes throws
				// IndexOutOfRange here, and the outer catch drops that telegram.
				byte[] b = new byte[36];
				for (int i = 0; i < Emi2Frame.Length; i++)
				{
					b[i] = Emi2Frame[i];
				}
				msgFalcon.rMessage.MsgData = b;

				//set event if content of receving telegrams is confirm for previously sent request
				if (bRawMode == false)
				{
					// The confirm check runs before the message is queued for clients, so a
					// blocked Write can continue without waiting for client delivery.
					CheckIfConfirm(Emi2Frame);
				}
				SendMessageToClient(msgFalcon, true);
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}


		/// <summary>
		/// Set event if content of receving telegrams is confirm for previously sent request
		/// </summary>
		/// <param name="emi2Tel"></param>
		void CheckIfConfirm(byte[] emi2Tel)
		{
			// emi2TelSent is read once into a local, so a concurrent Write that replaces it cannot
			// change the value between the null check and the index.
			byte[] telSent = emi2TelSent;
			if (telSent == null)
			{
				return;
			}

			byte msgCodeReceived = emi2Tel[1];
			byte msgCodeSent = telSent[1];

			if (msgCodeReceived == EibServiceLDataConf ||
				msgCodeReceived == EibServiceLSysBroadcastConf)
			{
				// Only a matching request/confirm pair releases the waiting writer: L_Data.Req
				// with L_Data.Conf, or L_SysBroadcast.Req with L_SysBroadcast.Conf. Clearing
				// emi2TelSent makes a second confirm for the same request a no-op.
				if (msgCodeSent == EibServiceLDataReq && msgCodeReceived == EibServiceLDataConf ||
					msgCodeSent == EibServiceLSysBroadcastReq && msgCodeReceived == EibServiceLSysBroadcastConf)
				{
					emi2TelSent = null;
					evConfirm.Set();
				}
			}
		}


		/// <summary>
		/// Handler for disconnections of the CYTEZANet/IP connection
		/// </summary>
		/// <param name="Source"></param>
		/// <param name="ConnState"></param>
		void OnGwDisconnect(CEibnetIpConnection Source, CEibnetIpConnection.ConnectionState ConnState)
		{
			_log.LogError("OnGwDisconnect: source = " + Source.ToString() + ", state = " + ConnState.ToString());
			// Only an AutoDisconnected state gets one reconnect attempt. Whatever the outcome, clients
			// then receive a lifetime message: Valid if the connection is up, ValidTimeout if it
			// is not.
			if (ConnState == CEibnetIpConnection.ConnectionState.AutoDisconnected)
			{
				try
				{
					_log.LogInfo("Connection broke down because heartbeat failed or sequence counter out of sync, trying to reconnect...");
					Source.Connect();
				}
				catch (EibnetIpConnectException ex)
				{
					_log.LogError("Reconnect failed! (errcode=" + ex.ErrorCode.ToString() + ")");
				}
				catch (Exception ex)
				{
					_log.LogError("Reconnect failed! (unexpected error type: " + ex.ToString() + ")");
				}

				if (Source.State == CEibnetIpConnection.ConnectionState.Connected)
				{
					_log.LogInfo("Reconnect succeeded!");
					// After a successful reconnect no lifetime message is sent, because from the
					// client's view the link never dropped.
					return;
				}
			}

            if (Source.State == CEibnetIpConnection.ConnectionState.Connected)
            {
                _log.LogInfo("Informing client of valid connection (calling SendLifeTimeInfo(true))");
                SendLifeTimeInfo(true);
            }
            else
            {
                _log.LogInfo("Informing client of broken connection (calling SendLifeTimeInfo(false))");
                SendLifeTimeInfo(false);
            }
		}


		/// <summary>
		/// Send FalconMessage to all registered event clients
		/// </summary>
		/// <param name="msgFalcon"></param>
		/// <param name="bReceived"></param>
		void SendMessageToClient(FalconMessage msgFalcon, bool bReceived)
		{
			try
			{
				DateTime dt = DateTime.Now;
				long lt = dt.ToFileTime();
				// The FILETIME is split into its high and low 32-bit halves for the COM structure.
				msgFalcon.rTime.dwHighDateTime = (uint)(lt >>32);
				msgFalcon.rTime.dwLowDateTime = (uint)(lt);

                if (_log.InfoLogOn)
                {
				    WriteTelegramToInfoLog(msgFalcon);
                }

                lstTelegramsToEvent.Add(msgFalcon);
				evClientSink.Set();

				// Only telegram messages go into the diagnostic history; lifetime messages do not.
				if (msgFalcon.eService == FalconService.Confirm)
				{
					AddToDiagQueue(msgFalcon, bReceived);
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}


		/// <summary>
		/// Send lifetime information to event client
		/// </summary>
		/// <param name="bConnected"></param>
		void SendLifeTimeInfo(bool bConnected)
		{
			try
			{
				FalconMessage msgFalcon = new FalconMessage();
				msgFalcon.cMessageLength = Convert.ToByte(Marshal.SizeOf(typeof(FalconMessage)));
				msgFalcon.eService = FalconService.LifeTimeInfo;
				byte[] data = new byte[36];
				data[0] = Convert.ToByte(InternalMessageType.LifeTimeInfo);
				data[1] = 0;
				data[2] = 0;
				data[3] = 0;
				if (bConnected)
				{
					data[4] = Convert.ToByte(EdiLifeTimeInfo.Valid);
				}
				else
				{
					data[4] = Convert.ToByte(EdiLifeTimeInfo.ValidTimeout);
				}
				data[5] = 0;
				data[6] = 0;
				data[7] = 0;
				msgFalcon.rMessage.MsgData = data;
				SendMessageToClient(msgFalcon, false);
			}
			catch (Exception ex)
			{
				StaticLog _log = new StaticLog();
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// close connection; if associated with a driver open, the corresponding driver connection is brought down as well
		/// </summary>
		void CloseConnection(bool OnlyDriverOpen)
		{
			try
			{
				_log.LogInfo("EibnetConnector::CloseConnection() with OnlyDriverOpen=" + OnlyDriverOpen + " DriverOpenCount=" + nDriverOpenedCount + " OpenedCount=" + nOpenedCount);
				lock (this)
				{
					// Closing when there is no matching open raises
					// FALCON_E_OPEN_IN_DIFFERENT_LAYER. The outer catch only logs it, so the
					// caller never sees the error. Close decrements both counters; CloseDriver
					// decrements only the driver count.
					if (nDriverOpenedCount == 0 || (OnlyDriverOpen == false && nOpenedCount == 0))
					{
						ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
					}

					if (OnlyDriverOpen == false)
					{
						_log.LogInfo("EibnetConnector::CloseConnection Decrementing nOpenedCount (" + nOpenedCount + "-1)");
						nOpenedCount--;
					}

					_log.LogInfo("Decrementing nDriverOpenedCount (" + nDriverOpenedCount + "-1)");
					// The gateway link and the sink thread are shared by all opens and are torn
					// down only when the last driver open is released.
					if (--nDriverOpenedCount == 0)
					{
						// Handlers are detached before Disconnect so that no disconnect or receive
						// callback runs against a connection that is being torn down.
						conGateway.OnDisconnect -= new CEibnetIpConnection.DisconnectHandler(OnGwDisconnect);
						conGateway.OnReceiveData -= new CEibnetIpConnection.ReceiveDataHandler(OnGwReceiveData);

						conGateway.Log.OnInfoLog -= new CytezaLogHelper.InfoLogHandler(Log_OnInfoLog);
						conGateway.Log.OnErrorLog -= new CytezaLogHelper.ErrorLogHandler(Log_OnErrorLog);

						try
						{
							conGateway.Disconnect();
							_log.LogInfo("ConGateway disconnected (" + conGateway.State.ToString() + ")");
						}
						finally
						{
							conGateway = null;

							_log.LogInfo("EibnetConnector::CloseConnection() terminating ClientEventSink thread");
							//terminate away thread
							threadClientSink.Abort();
							// Join is bounded at 5 seconds so that a client callback that hangs
							// cannot block Close forever.
							threadClientSink.Join(5000);
							_log.LogInfo("EibnetConnector::CloseConnection() ClientEventSink thread terminated (" + threadClientSink.ThreadState.ToString() + ")");
							threadClientSink = null;
							evClientSink.Reset();
							lstTelegramsToEvent.Clear();
							// Raw mode is reset so that the next open starts in EMI2 mode unless
							// OpenRaw is used.
							bRawMode = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		#region IEdi implementation

		/// <summary>
		/// Opens an external device interface
		/// </summary>
		/// <param name="eLayer">accessing layer</param>
		/// <param name="Parameters">open string</param>
		/// <returns></returns>
		///	Parameterstring looks like this:
		///	;'Gateway';"1";"0";"'192.168.2.2'";"3671"
		///	I.e., semicolon, identifier "Gateway" in single quotes, two parameters "1", "0" in double quotes
		///	and than two host parameters IP or hostname in single quotes, with port, also in single quotes.
		public DeviceOpenError Open(Layer eLayer, object Parameters)
		{
			try
			{
				sOpenParameters = (string)Parameters;
				_log.LogInfo("EibnetConnector::Open() for layer=" + eLayer.ToString() + " and parameters=" + sOpenParameters);
				EstablishConnection(CheckOpenParams(sOpenParameters), ConvertLayer(eLayer), false);
				return DeviceOpenError.NoError;
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
				throw;
			}
		}

		/// <summary>
		/// Open external device interface for raw mode
		/// </summary>
		/// <param name="eLayer">accessing layer</param>
		/// <param name="Parameters">open string</param>
		/// <returns>open errors</returns>
		///	Parameterstring looks like this:
		///	;'Gateway';"1";"0";"'192.168.2.2'";"3671"
		///	I.e., semicolon, identifier "Gateway" in single quotes, two parameters "1", "0" in double quotes
		///	and than two host parameters IP or hostname in single quotes, with port also in single quotes.
		public DeviceOpenError OpenRaw(Layer eLayer, object Parameters)
		{
			try
			{
				sOpenParameters = (string)Parameters;
				_log.LogInfo("EibnetConnector::OpenRaw() for layer=" + eLayer.ToString() + " and parameters=" + sOpenParameters);
				EstablishConnection(CheckOpenParams(sOpenParameters), ConvertLayer(eLayer), true);
				return DeviceOpenError.NoError;
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
				throw;
			}
		}

		/// <summary>
		/// Close the external device interface object
		/// </summary>
		public void Close()
		{
			_log.LogInfo("EibnetConnector::Close()");
			CloseConnection(false);
		}

		/// <summary>
		/// Open (lock) the device driver without layer2 connection
		/// </summary>
		/// <param name="Parameters">open string</param>
		public void OpenDriver(object Parameters, ref DeviceOpenError eError)
		{
			try
			{
				sOpenParameters = (string)Parameters;
				_log.LogInfo("EibnetConnector::OpenDriver() with parameters=" + sOpenParameters);
				// A layer value of -1 marks a driver-only open without a layer 2 connection.
				EstablishConnection(CheckOpenParams(sOpenParameters), (TunnelingCytezaLayer)(-1), false);
				eError = DeviceOpenError.NoError;
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
				eError = DeviceOpenError.AccessFailed;
				throw;
			}
		}

		/// <summary>
		/// Release write locl on device driver
		/// </summary>
		public void CloseDriver()
		{
			_log.LogInfo("EibnetConnector::CloseDriver()");
			CloseConnection(true);
		}
		#endregion

		#region IEdiCustom2 implementation
		/// <summary>
		///	Returns the EDI layer this object accesses.
		/// </summary>
		public Layer Layer
		{
			get
			{
				if (conGateway != null)
				{
					if (conGateway.TunnelingLayer == TunnelingCytezaLayer.Monitor)
					{
						return Layer.NetworkMonitoring;
					}
					else
					{
						return Layer.LinkLayer;
					}
				}
				return Layer.LinkLayer;
			}
		}
		#endregion

		#region IEdiCustom implementation
		/// <summary>
		/// Sends a non-EibFalconTelegram
		/// </summary>
		/// <param name="var">Variant containing data to be send via Edi</param>
		/// <returns></returns>
		public DeviceWriteError VariantWrite(object var)
		{
			throw new NotSupportedException("VariantWrite not supported by Eibnet EDI!");
		}

		/// <summary>
		/// Returns a reference to a configuration interface
		/// </summary>
		public object ConfigInterface
		{
			get
			{
				return null;
			}
		}


		/// <summary>
		/// return current local Individual Address
		/// </summary>
		public int LocalIndividualAddress
		{
			get
			{
				return lLocalIndividualAddress;
			}
		}
		#endregion


		/// <summary>
		/// Writes a message to the external device interface
		/// </summary>
		/// <param name="msgFalcon">EIB message to be sent</param>
		/// <returns></returns>
		public DeviceWriteError Write(FalconMessage msgFalcon)
		{
			// cMessageLength must equal the marshalled size of FalconMessage. This size check is
			// how an EibTelegram is recognised.
			if (msgFalcon.cMessageLength != Convert.ToByte(Marshal.SizeOf(typeof(FalconMessage))))
			{
				throw new ArgumentException("FalconMessage not of type EibTelegram in Edi->Write()");
			}

			lock (this)
			{
				try
				{
					byte[] bMsgData = msgFalcon.rMessage.MsgData;

					if (bMsgData[1] == EibServicePcSetValueReq || bMsgData[1] == EibServicePcGetValueReq)
					{
						AddToDiagQueue(msgFalcon, false);

						if (bMsgData[2] == 2 && bMsgData[3] == 0 && bMsgData[4] == 0x4E)
						{
							bMsgData[0] += 2;
							bMsgData[1] = EibServicePcGetValueConf;

							bMsgData[5] = 0x09;
							bMsgData[6] = 0x1A;

							SendMessageToClient(msgFalcon, false);
						}

						// A length-2 request for the bytes 0x01 0x17 is the local individual
						// address. A set goes to the gateway over a separate device management
						// connection; a get is answered from the cached lLocalIndividualAddress.
						// Any other PC_Set/GetValue request is only logged and dropped.
						if (bMsgData[2] == 2 && bMsgData[3] == 1 && bMsgData[4] == 0x17)
						{
							CDeviceManagementConnection dmGateway =
								new CDeviceManagementConnection(CheckOpenParams(sOpenParameters));

							try
							{
								if (bMsgData[1] == EibServicePcSetValueReq)
								{
									dmGateway.Connect();
									// The address is big-endian across bytes 5 and 6, for example
									// 0x11 and 0x05 give 0x1105. The cache is updated only after
									// WriteProperty is confirmed, so a failed write keeps the old
									// value and is reported.
									if (dmGateway.WriteProperty((byte)CytezaPropertyId.PID_ADDITIONAL_INDIVIDUAL_ADDRESSES, 1, 1, (UInt16)(bMsgData[5]<<8 | bMsgData[6])) == null)
									{
										return DeviceWriteError.GeneralError;
									}
									lLocalIndividualAddress = (bMsgData[5]<<8 | bMsgData[6]);
								}
								else
								{
									bMsgData[0] += 2;
									bMsgData[1] = EibServicePcGetValueConf;

									bMsgData[5] = (byte)(lLocalIndividualAddress >> 8);
									bMsgData[6] = (byte)lLocalIndividualAddress;

									SendMessageToClient(msgFalcon, false);
								}
							}
							catch(Exception ex)
							{
								_log.LogError(ex);
								return DeviceWriteError.GeneralError;
							}
							finally
							{
								// The same finally block covers both the set and the get branch;
								// only a connection that was made is disconnected, as the get path
								// never connects.
								if (dmGateway.State == CEibnetIpConnection.ConnectionState.Connected)
								{
									dmGateway.Disconnect();
								}
							}
						}
						else
						{
							_log.LogInfo("telegram ignored");
						}
					}
					else
					{
						cEmiTelegram Telegram;
						Telegram = new Cyteza.cEMI.cEmiTelegram();
						if (bRawMode == false)
						{
							Telegram.InitializeFromEmi2Frame(msgFalcon.rMessage.MsgData);
							// A copy of the outgoing frame is kept so that CheckIfConfirm can pair
							// its message code with the next confirm. A copy is used because the
							// caller still owns MsgData.
							emi2TelSent = (byte[])msgFalcon.rMessage.MsgData.Clone();
						}
						else
						{
							Telegram.Data = (byte[])msgFalcon.rMessage.MsgData.Clone();
						}

						cEmiData Emi = new cEmiData();
						Emi.cEmiTel = Telegram;
						// The event is reset before the write so that a confirm left over from an
						// earlier telegram cannot release this wait.
						evConfirm.Reset();

						SendMessageToClient(msgFalcon, false);

						conGateway.Write(Emi);

						// Raw mode never waits, because CheckIfConfirm is only called outside raw
						// mode. A missing confirm after 1000 ms is logged, but Write still returns
						// NoError.
						if (bRawMode == false && evConfirm.WaitOne(1000, true) == false)
						{
							_log.LogError("no confirm received!");
						}
					}

					return DeviceWriteError.NoError;
				}
				catch (Exception ex)
				{
					_log.LogError(ex);
				}
			}

			return DeviceWriteError.GeneralError;
		}


		/// <summary>
		/// method to write any telegram to the debug log
		/// </summary>
		/// <param name="msgFalcon"></param>
		void WriteTelegramToInfoLog(FalconMessage msgFalcon)
		{
			try
			{
				if (_telegramWriter == null)
				{
					_telegramWriter = new SynchronizedTelegramLogWriter(this);
				}
				_telegramWriter.Append(TelegramToLogString(msgFalcon));
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}


		/// <summary>
		/// encode a telegram to a string starting with a timestamp followed by hex encoded bytes
		/// </summary>
		/// <param name="msgFalcon"></param>
		/// <returns></returns>
		string TelegramToLogString(FalconMessage msgFalcon)
		{
			DateTime dt = DateTime.Now;

			//time counter
			string sOut = string.Format("{0}-{1}-{2} {3}:{4}:{5}.{6}\t",
				dt.Year.ToString("d4"),
				dt.Month.ToString("d2"),
				dt.Day.ToString("d2"),
				dt.Hour.ToString("d2"),
				dt.Minute.ToString("d2"),
				dt.Second.ToString("d2"),
				dt.Millisecond.ToString("d3"));

			byte[] b = msgFalcon.rMessage.MsgData;

			// Byte 0 gives the payload length, so bytes 1 to n are written to the log.
			int n = b[0];
			for (int i = 1; i <= n; i++)
			{
				sOut += "0x" + b[i].ToString("X2") + " ";
			}

			return sOut;
		}


		/// <summary>
		/// get connection state of the external device object
		/// </summary>
		/// <returns>connection state</returns>
		public ConnectionState State
		{
			get
			{
				if (conGateway != null)
				{
					if (conGateway.State == CEibnetIpConnection.ConnectionState.Connected)
					{
						return ConnectionState.Connected;
					}
					else
					{
						return ConnectionState.NotConnected;
					}
				}
				return ConnectionState.NotConnected;
			}
		}


		/// <summary>
		/// return life time information to event clients
		/// </summary>
		public void RequestAsyncLifeTimeInfo()
		{
			// With no connection open the clients are told that it is not connected.
			SendLifeTimeInfo(State == ConnectionState.Connected);
		}


		/// <summary>
		/// open driver on existing connection or temporarily
		/// </summary>
		/// <param name="Parameters"></param>
		/// <returns></returns>
		public CommunicationFlags CheckCommunication(object Parameters)
		{
			CTunnelingConnection con = null;
			_log.LogInfo("EibnetConnector::CheckCommunication");

			lock (this)
			{
				con = conGateway;
			}

			if (con != null)
			{
				_log.LogInfo("EibnetConnector::CheckCommunication: found connection with state = " + con.State.ToString());
				// A connection that is not active is probed with a short connect/disconnect.
				// Connected is reported as Ok without any traffic, and every other state as Busy.
				switch (con.State)
				{
					//try connect
					case CEibnetIpConnection.ConnectionState.Discovered:
					case CEibnetIpConnection.ConnectionState.AutoDisconnected:
					case CEibnetIpConnection.ConnectionState.Disconnected:
						try
						{
							con.Connect();
							con.Disconnect();
							_log.LogInfo("EibnetConnector::CheckCommunication: Communication OK");
							return CommunicationFlags.Ok;
						}
						catch(Exception ex)
						{
							_log.LogError(ex);
							_log.LogError("EibnetConnector::CheckCommunication: Driver open failed");
							return CommunicationFlags.Error;
						}
					//assume write is enough to check
					case CEibnetIpConnection.ConnectionState.Connected:
						return CommunicationFlags.Ok;

					//busy or broken
					default:
						return CommunicationFlags.Busy;
				}
			}
			else
			{
				_log.LogInfo("EibnetConnector::CheckCommunication: no connection found, create temp connection");

				CIpv4Hpai HostInfo = CheckOpenParams((string)Parameters);
				DeviceInfo DevInfo = new DeviceInfo("", HostInfo);
				con = new CTunnelingConnection(DevInfo);
				con.TunnelingLayer = TunnelingCytezaLayer.LinkLayer;

				try
				{
					con.Connect();
					con.Disconnect();
					_log.LogInfo("EibnetConnector::CheckCommunication: Communication OK");
					return CommunicationFlags.Ok;
				}
				catch(Exception ex)
				{
					_log.LogError(ex);
					// When there is no open connection, a failed temporary connect is reported as
					// Busy rather than Error.
					return CommunicationFlags.Busy;
				}
			}
		}

		#region IEdiInfo Implementation

		/// <summary>
		/// another way to claim a write lock - not used at present
		/// </summary>
		/// <param name="Parameters"></param>
		/// <returns>pointer to IEdiConnector interface</returns>
		public IEdiConnector GetConnector(object Parameters)
		{
			return null;
		}

		/// <summary>
		/// release lock claimed by GetConnector
		/// </summary>
		public void ReleaseConnector()
		{
		}

		/// <summary>
		/// Accesses the shorthand input identifier
		/// </summary>
		public string Description
		{
			get{ return "Eibnet/IP"; }
		}

		/// <summary>
		/// Accesses the usage count
		/// </summary>
		public EdiUsageType UsageType
		{
			get{ return EdiUsageType.ReleaseCompatible; }
		}

		/// <summary>
		/// Accesses the ClassID as a string
		/// </summary>
		public string ConfigObjectClsid
		{
			get { return ""; }
		}

		/// <summary>
		/// Accesses the configuration device information
		/// </summary>
		public string ConfigPageClsid
		{
			get { return ""; }
		}

		/// <summary>
		/// Accesses the type of the EIB interface device
		/// </summary>
		public EdiType Type
		{
			get{ return EdiType.Lan; }
		}
		#endregion


		#region UCOMIConnectionPointContainer Implementation

		/// <summary>
		/// implementation for UCOMIConnectionPointContainer
		/// </summary>
		public void EnumConnectionPoints(out UCOMIEnumConnectionPoints ppEnum)
		{
			//not really possible
			ppEnum = null;
			throw new NotSupportedException("EibnetEdi does not support CPC->EnumCPs");
		}

		/// <summary>
		/// implementation for UCOMIConnectionPointContainer
		/// </summary>
		public void FindConnectionPoint(ref Guid riid, out UCOMIConnectionPoint ppCP)
		{
			//return reference to our self ONLY if reference to ICustomMessageEvent is given
			ppCP = null;
			if (riid == typeof(ICustomMessageEvent).GUID)
			{
				// COM clients receive a wrapper for this same object, which acts both as the
				// connection point container and as the single connection point.
				ppCP = (UCOMIConnectionPoint)Marshal.GetObjectForIUnknown(Marshal.GetComInterfaceForObject(this, typeof(UCOMIConnectionPoint)));
			}
			else
			{
				throw new ArgumentException("unsupport IID for CP");
			}

		}
		#endregion

		#region UCOMIConnectionPoint Implementation

		#region CustomMessageEventHelper
		/// <summary>
		/// Internal class to deliver events to client
		/// </summary>
		class CustomMessageEventHelper : ICustomMessageEvent
		{
			ICustomMessageEvent iExternal;	//external COM interface of the registered client
			/// <summary>
			/// The IUnknown pointer serves as the cookie, so Unadvise finds a client by its COM
			/// identity.
			/// </summary>
			IntPtr ptrComObj;				//to generate a hashable cookie, the unknown pointer of the COM object

			StaticLog _log = new StaticLog();

			public CustomMessageEventHelper(ICustomMessageEvent iExt)
			{
				iExternal = iExt;
				ptrComObj = Marshal.GetComInterfaceForObject(iExt, typeof(IUnknown));
			}

			public void NewMessage(FalconMessage newVal)
			{
				try
				{
					ICustomMessageEvent iIntern = null;
					lock (this)
					{
						iIntern = iExternal;
					}
					if (iIntern != null)
					{
						iIntern.NewMessage(newVal);
					}
				}
				catch (Exception ex)
				{
					_log.LogError(ex);
				}
			}

			public void Clear()
			{
				lock (this)
				{
					// This releases the reference taken by GetComInterfaceForObject in the
					// constructor. NewMessage reads iExternal under the same lock, so it sees
					// either the client or null.
					Marshal.Release(ptrComObj);
					ptrComObj = IntPtr.Zero;
					Marshal.ReleaseComObject(iExternal);
					iExternal = null;
				}
			}

			public int GetCookie()
			{
				return ptrComObj.ToInt32();
			}

		}

		#endregion

		/// <summary>
		/// implementation of Advise for within UCOMIConnectionPoint
		/// </summary>
		public void Advise(object pUnkSink, out int pdwCookie)
		{
			pdwCookie = 0;
			try
			{
				lock (this)
				{
					CustomMessageEventHelper cmeh = new CustomMessageEventHelper((ICustomMessageEvent)pUnkSink);
					NewMessageEvent += new NewMessageDelegate(cmeh.NewMessage);
					pdwCookie = cmeh.GetCookie();
					int n = NewMessageEvent.GetInvocationList().GetLength(0);
					_log.LogInfo("EibnetConnector::Advise() --> Cookie=" + cmeh.GetCookie() + " AdvisedCount=" + n);
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// implementation of UnadviseAll for within UCOMIConnectionPoint
		/// </summary>
		public void UnadviseAll()
		{
			try
			{
				lock (this)
				{
					_log.LogInfo("EibnetConnector::UnadviseAll()");
					if (NewMessageEvent != null)
					{
						Delegate[] del = NewMessageEvent.GetInvocationList();
						foreach (Delegate d in del)
						{
							// Every delegate in the list is assumed to have come from Advise, so
							// its target is a CustomMessageEventHelper.
							_log.LogInfo("EibnetConnector::UnadviseAll() --> unadvise client (Cookie=" + ((CustomMessageEventHelper)d.Target).GetCookie() + ")");
							((CustomMessageEventHelper)d.Target).Clear();
							NewMessageEvent -= (NewMessageDelegate)d;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// implementation of Unadvise for within UCOMIConnectionPoint
		/// </summary>
		public void Unadvise(int dwCookie)
		{
			try
			{
				lock (this)
				{
					if (NewMessageEvent != null)
					{
						Delegate[] del = NewMessageEvent.GetInvocationList();
						foreach (Delegate d in del)
						{
							CustomMessageEventHelper cmeh = (CustomMessageEventHelper)d.Target;
							if (dwCookie == cmeh.GetCookie())
							{
								int n = NewMessageEvent.GetInvocationList().GetLength(0);
								NewMessageEvent -= (NewMessageDelegate)d;
								n--;
								_log.LogInfo("EibnetConnector::Unadvise() Cookie=" + cmeh.GetCookie() + " AdvisedCount=" + n);
								cmeh.Clear();
								break;
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// implementation of GetConnectionInterface for within UCOMIConnectionPoint
		/// </summary>
		public void GetConnectionInterface(out Guid pIID)
		{
			//EIB.FALCON.EVENT.2.0.ICustomMessageEvent
			pIID = typeof(ICustomMessageEvent).GUID;
		}

		/// <summary>
		/// implementation of EnumConnections for within UCOMIConnectionPoint
		/// </summary>
		public void EnumConnections(out UCOMIEnumConnections ppEnum)
		{
			ppEnum = null;
			throw new NotSupportedException("EibnetEdi does not support CP->EnumConnections");
		}

		/// <summary>
		/// implementation of GetConnectionPointContainer for within UCOMIConnectionPoint
		/// </summary>
		public void GetConnectionPointContainer(out UCOMIConnectionPointContainer ppCPC)
		{
			ppCPC = (UCOMIConnectionPointContainer)Marshal.GetObjectForIUnknown(Marshal.GetComInterfaceForObject(this, typeof(UCOMIConnectionPointContainer)));
		}
		#endregion


		#region ThrowHResult
		static public void ThrowHResult(uint hr)
		{
			Marshal.ThrowExceptionForHR((int)hr);
		}
		#endregion

		#region Diag. Interface
		void AddToDiagQueue(FalconMessage msg, bool bReceived)
		{
			EdiDiagnosticTelegram Diag = new EdiDiagnosticTelegram();
			//Internal time is 0, set OS time
			Diag.ft = msg.rTime;
			// 0xFFFF is the VARIANT_BOOL value for true.
			Diag.vbReceived = (short)(bReceived ? 0xFFFF : 0);
			// Only the first 33 of the 36 message bytes are kept in the diagnostic record.
			Diag.msg.cData = new byte[33];
			for (int i = 0; i < 33; i++)
			{
				Diag.msg.cData[i] = msg.rMessage.MsgData[i];
			}
			lock (lstDiagTelegrams)
			{
				// The queue is a ring bounded by Capacity: when it is full, the oldest entry is
				// dropped. Capacity is 50 unless BufferSize changes it.
				if (lstDiagTelegrams.Count == lstDiagTelegrams.Capacity)
				{
					lstDiagTelegrams.RemoveAt(0);
				}
				lstDiagTelegrams.Add(Diag);
			}
		}


		/// <summary>
		/// Buffersize IEdiDiagnostic
		/// </summary>
		public int BufferSize
		{
			get
			{
				return lstDiagTelegrams.Capacity;
			}
			set
			{
				// Setting a capacity below Count throws ArgumentOutOfRangeException.
				lstDiagTelegrams.Capacity = value;
			}
		}

		/// <summary>
		/// prepare array of EdiDiagnosticTelegram structure with received and confirmed telegrams (IEdiDiagnostic)
		/// </summary>
		/// <param name="lMaxMessages"></param>
		/// <param name="plMessages"></param>
		/// <param name="ppMsgs"></param>
		public void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs)
		{
			plMessages = 0;
			try
			{
				lock (lstDiagTelegrams)
				{
					int nMaxMessages = lMaxMessages;
					if (nMaxMessages > lstDiagTelegrams.Count)
					{
						nMaxMessages = lstDiagTelegrams.Count;
					}

					int nSize = Marshal.SizeOf(typeof(EdiDiagnosticTelegram));
					// The caller frees this block with CoTaskMemFree. The pointer is written at the
					// full width of the process.
					IntPtr ptr = Marshal.AllocCoTaskMem(nSize * nMaxMessages);

					Marshal.WriteIntPtr(ppMsgs, ptr);
					plMessages = nMaxMessages;

					// The newest nMaxMessages entries are copied, filling the array from its end
					// backwards so that it stays in oldest-to-newest order.
					int i1 = lstDiagTelegrams.Count - 1;
					for (int i2 = nMaxMessages - 1; i2 >= 0; i2--)
					{
						Marshal.StructureToPtr(lstDiagTelegrams[i1], (IntPtr)(ptr.ToInt64() + (i2 * nSize)), false);
						i1--;
					}
				}
			}
			catch (Exception ex)
			{
				_log.LogError(ex);
			}
		}

		/// <summary>
		/// clear diagnostic queue (IEdiDiagnostic)
		/// </summary>
		public void ClearMessages()
		{
			lstDiagTelegrams.Clear();
		}
		#endregion


		#region IEdiConnector

		/// <summary>
		/// return current driver open count
		/// </summary>
		public int UsageCount
		{
			get
			{
				return nDriverOpenedCount;
			}
		}

		#endregion


		#region IEdiConfig

		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public int ValidMessageReceiveTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public int ReadIrpTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public bool RestoreLocalBCU
		{
			get
			{
				return false;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public Eiba.Interop.FalconInternalInterfaces.OperatingSystem OperatingSystem
		{
			get 
			{
				return Eiba.Interop.FalconInternalInterfaces.OperatingSystem.Windows;
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public bool AlwaysNegativeConfirm
		{
			get
			{
				return false;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public int WriteIrpTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public bool SendDummyMessages
		{
			get
			{
				return false;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// return gateway product information
		/// </summary>
		public string GatewayInfo
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public int TelegramTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public ProtectParam ProtectPcSetGetValue
		{
			get
			{
				return ProtectParam.Off;
			}
			set
			{
			}
		}

		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public void TestMethod()
		{
		}

		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public LifeTimeCheck LifeTimeCheck
		{
			get
			{
				return LifeTimeCheck.Off;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public CloseParam ResetBcuDuringClose
		{
			get
			{
				return CloseParam.RestoreOff;
			}
			set
			{
			}
		}
		
		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public ControlParam FlowControl
		{
			get
			{
				return ControlParam.LowSpeed;
			}
			set
			{
			}
		}

		/// <summary>
		/// not supported by EibnetEdi
		/// </summary>
		public int BcuAnswerTimeout
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// return original open string
		/// </summary>
		public object OpenParameters
		{
			get { return sOpenParameters; }
		}

		#endregion


		#region Log handlers
		void Log_OnInfoLog(string sInfoLog)
		{
			_log.LogInfo(sInfoLog);
		}

		void Log_OnErrorLog(string sErrorLog)
		{
			_log.LogError(sErrorLog);
		}
		#endregion
	}
}
