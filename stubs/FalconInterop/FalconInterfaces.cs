// Stand-in for the host program's interop assembly (not part of this product): the public part of the
// host's driver interface, namespace Eiba.Interop.FalconInterfaces. Only the types and members that
// FalconEibnetEdi (EibnetEdi.cs, EibnetConnector.cs) uses; enum member names as those files spell them.
using System;
using System.Runtime.InteropServices;

namespace Eiba.Interop.FalconInterfaces
{
    /// <summary>Basic driver interface: open, close, write, state.</summary>
    public interface IEdi
    {
        ConnectionState State { get; }
        DeviceWriteError Write(FalconMessage rMessage);
        DeviceWriteError VariantWrite(object var);
        DeviceOpenError Open(Layer eLayer, object Parameters);
        DeviceOpenError OpenRaw(Layer eLayer, object Parameters);
        void Close();
        void OpenDriver(object Parameters, ref DeviceOpenError eError);
        void CloseDriver();
    }

    /// <summary>Information about the driver and access to its shared connector.</summary>
    public interface IEdiInfo
    {
        IEdiConnector GetConnector(object Parameters);
        void ReleaseConnector();
        EdiUsageType UsageType { get; }
        string Description { get; }
    }

    /// <summary>The connector a driver hands out through IEdiInfo.GetConnector.</summary>
    public interface IEdiConnector
    {
        int LocalIndividualAddress { get; }
    }

    /// <summary>Event sink a client registers through the connection point.</summary>
    [ComVisible(true)]
    [Guid("f161c18d-d8a3-4871-89fd-ebfd4f8e33d2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICustomMessageEvent
    {
        void NewMessage(FalconMessage newVal);
    }

    /// <summary>A FILETIME: 100 ns ticks split in two 32-bit halves.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FalconTime
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    /// <summary>The message bytes of a FalconMessage.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FalconMessageData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] MsgData;
    }

    /// <summary>One message between host and driver.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FalconMessage
    {
        public byte cMessageLength;
        public FalconService eService;
        public FalconTime rTime;
        public FalconMessageData rMessage;
    }

    public enum Layer
    {
        LinkLayer = 0,
        NetworkMonitoring = 1,
        ApplicationLayer = 2
    }

    public enum DeviceOpenError
    {
        NoError = 0,
        AccessFailed = 1
    }

    public enum DeviceWriteError
    {
        NoError = 0,
        GeneralError = 1
    }

    public enum ConnectionState
    {
        NotConnected = 0,
        Connected = 1
    }

    public enum CommunicationFlags
    {
        Ok = 0,
        Busy = 1,
        Error = 2,
        InterfaceAlive = 3
    }

    public enum EdiUsageType
    {
        MOD_EDI_TYPE_UNKNOWN = 0,
        ReleaseCompatible = 1
    }

    public enum EdiType
    {
        EDI_TYPE_EIBNET = 1,
        /// <summary>Second name for the same type (EibnetConnector.cs spells it so).</summary>
        Lan = EDI_TYPE_EIBNET
    }

    public enum FalconService
    {
        Confirm = 1,
        LifeTimeInfo = 2
    }

    /// <summary>Message codes (byte 1 of an EMI frame in MsgData).</summary>
    public enum EibService : byte
    {
        LDataRequest = 0x11,
        LDataConfirm = 0x2E,
        LDataIndication = 0x29,
        LBusmonIndication = 0x2B,
        PcSetValueRequest = 0xA6,
        PcGetValueRequest = 0xAC,
        PcGetValueConfirm = 0xAB,
        LSysBroadcastRequest = 0x4C,
        LSysBroadcastConfirm = 0x15
    }
}
