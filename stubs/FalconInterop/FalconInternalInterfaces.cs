// Stand-in for the host program's interop assembly (not part of this product): the internal part of the
// host's driver interface, namespace Eiba.Interop.FalconInternalInterfaces. Only the types and members
// that FalconEibnetEdi (EibnetEdi.cs, EibnetConnector.cs) uses; enum member names as those files spell them.
using System;
using System.Runtime.InteropServices;
using Eiba.Interop.FalconInterfaces;

namespace Eiba.Interop.FalconInternalInterfaces
{
    /// <summary>Custom driver members: layer, lifetime info, configuration interface, link check.</summary>
    public interface IEdiCustom
    {
        Layer Layer { get; }
        void RequestAsyncLifeTimeInfo();
        object ConfigInterface { get; }
        CommunicationFlags CheckCommunication(object Parameters);
    }

    /// <summary>Driver settings (most of them without meaning for EIBnet/IP).</summary>
    public interface IEdiCustom2
    {
        int ValidMessageReceiveTimeout { get; set; }
        int ReadIrpTimeout { get; set; }
        bool RestoreLocalBCU { get; set; }
        OperatingSystem OperatingSystem { get; }
        bool AlwaysNegativeConfirm { get; set; }
        int WriteIrpTimeout { get; set; }
        bool SendDummyMessages { get; set; }
        string GatewayInfo { get; }
        int TelegramTimeout { get; set; }
        ProtectParam ProtectPcSetGetValue { get; set; }
        void TestMethod();
        LifeTimeCheck LifeTimeCheck { get; set; }
        CloseParam ResetBcuDuringClose { get; set; }
        ControlParam FlowControl { get; set; }
        int BcuAnswerTimeout { get; set; }
    }

    /// <summary>Diagnostic history of sent and received telegrams.</summary>
    public interface IEdiDiagnostic
    {
        int BufferSize { get; set; }
        object OpenParameters { get; }
        void GetMessages(int lMaxMessages, out int plMessages, IntPtr ppMsgs);
        void ClearMessages();
        int UsageCount { get; }
    }

    /// <summary>Configuration information of the driver.</summary>
    public interface IEdiConfig
    {
        EdiType Type { get; }
        string ConfigPageClsid { get; }
        string ConfigObjectClsid { get; }
    }

    /// <summary>The telegram bytes of a diagnostic record.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EdiDiagnosticData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        public byte[] cData;
    }

    /// <summary>One record of the diagnostic history.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EdiDiagnosticTelegram
    {
        public FalconTime ft;
        public short vbReceived;
        public EdiDiagnosticData msg;
    }

    /// <summary>Type byte (MsgData[0]) of an internal message.</summary>
    public enum InternalMessageType
    {
        LifeTimeInfo = 1
    }

    /// <summary>Link state carried in a lifetime message (MsgData[4]).</summary>
    public enum EdiLifeTimeInfo
    {
        Valid = 1,
        ValidTimeout = 2
    }

    public enum OperatingSystem
    {
        EDI_OS_UNKNOWN = 0,
        Windows = 1
    }

    public enum ProtectParam
    {
        PROTECT_PC_NOT_SET = 0,
        Off = 1
    }

    public enum LifeTimeCheck
    {
        EDI_DEFAULT_TIMESTAMP = 0,
        Off = 1
    }

    public enum CloseParam
    {
        CLOSE_DEFAULT_RESET_BCU = 0,
        RestoreOff = 1
    }

    public enum ControlParam
    {
        FC_AUTOMATIC = 0,
        LowSpeed = 1
    }
}
