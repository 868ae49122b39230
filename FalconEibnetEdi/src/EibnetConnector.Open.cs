using System;
using System.Threading;

using Cyteza.Auxiliary;
using Cyteza.EibnetIp.Types;
using Cyteza.EibnetIp.CoreImpl;

namespace FalconEibnetEdi
{
	/// <summary>
	/// Opening the gateway connection, the mirror of CloseConnection.
	/// </summary>
	public partial class EibnetConnector
	{
		/// <summary>
		/// open connection; a layer of -1 only locks the driver, without a layer 2 connection
		/// </summary>
		/// <param name="HostInfo">control endpoint of the gateway</param>
		/// <param name="eLayer">layer of the tunneling connection, or -1 for a driver open</param>
		/// <param name="bRaw">true if cEMI frames are passed to and from the client unchanged</param>
		void EstablishConnection(CIpv4Hpai HostInfo, TunnelingCytezaLayer eLayer, bool bRaw)
		{
			_log.LogInfo("EibnetConnector::EstablishConnection() to " + HostInfo + " with layer=" + eLayer + " raw=" + bRaw + " DriverOpenCount=" + nDriverOpenedCount + " OpenedCount=" + nOpenedCount);
			lock (this)
			{
				bool bLayerOpen = (eLayer != (TunnelingCytezaLayer)(-1));

				// All layer opens share the one tunneling connection, so they must ask for its layer.
				if (bLayerOpen && nOpenedCount > 0 && conGateway.TunnelingLayer != eLayer)
				{
					ThrowHResult(FALCON_E_OPEN_IN_DIFFERENT_LAYER);
				}

				CTunnelingConnection con = conGateway;
				if (con == null)
				{
					con = new CTunnelingConnection(new DeviceInfo("", HostInfo));
				}

				// The first layer open connects; a failed connect throws before anything is counted or started.
				if (bLayerOpen && nOpenedCount == 0)
				{
					con.TunnelingLayer = eLayer;
					con.Connect();
					bRawMode = bRaw;
					lLocalIndividualAddress = con.IndividualAddress;
				}

				if (conGateway == null)
				{
					con.OnDisconnect += new CEibnetIpConnection.DisconnectHandler(OnGwDisconnect);
					con.OnReceiveData += new CEibnetIpConnection.ReceiveDataHandler(OnGwReceiveData);

					con.Log.OnInfoLog += new CytezaLogHelper.InfoLogHandler(Log_OnInfoLog);
					con.Log.OnErrorLog += new CytezaLogHelper.ErrorLogHandler(Log_OnErrorLog);

					threadClientSink = new Thread(new ThreadStart(ClientEventSinkThread));
					threadClientSink.Start();
					conGateway = con;
				}

				if (bLayerOpen)
				{
					nOpenedCount++;
				}
				nDriverOpenedCount++;
			}
		}
	}
}
