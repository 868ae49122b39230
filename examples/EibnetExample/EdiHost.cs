/*
 * Drives the driver through a host session. It opens on the link layer, advises this object as the
 * message sink and writes two EMI2 frames. After a short wait it reads and frees the diagnostic
 * history block, checks communication, then unadvises and closes. NewMessage prints each message
 * the driver hands to the sink.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Eiba.Interop.FalconInterfaces;
using Eiba.Interop.FalconInternalInterfaces;
using FalconEibnetEdi;

namespace EibnetExample
{
    /// <summary>
    /// What a host program does with the driver: load it, advise a sink, open, write, ask for the local
    /// individual address, close.
    /// </summary>
    class EdiHost : ICustomMessageEvent
    {
        public void NewMessage(FalconMessage newVal)
        {
            byte[] data = newVal.rMessage.MsgData;
            // The first EMI2 byte counts the bytes that follow, so a frame starting 0x09 prints 10
            // bytes, and Min keeps that count inside the buffer. Non-confirm messages print their
            // first 8 bytes.
            int n = Math.Min(data[0] + 1, data.Length);
            Console.WriteLine("sink: " + newVal.eService + " " + BitConverter.ToString(data, 0, newVal.eService == FalconService.Confirm ? n : 8).Replace('-', ' '));
        }

        static FalconMessage Message(params byte[] emi2)
        {
            FalconMessage msg = new FalconMessage();
            // The length field holds the marshalled size of the whole structure.
            msg.cMessageLength = (byte)Marshal.SizeOf(typeof(FalconMessage));
            msg.eService = FalconService.Confirm;
            // The buffer is a fixed 36 bytes: longer frames make CopyTo throw, and unused bytes
            // stay zero.
            msg.rMessage.MsgData = new byte[36];
            emi2.CopyTo(msg.rMessage.MsgData, 0);
            return msg;
        }

        public static void Run(string parameters)
        {
            EibnetEdi edi = new EibnetEdi();
            Guid iid = typeof(ICustomMessageEvent).GUID;
            UCOMIConnectionPoint cp;
            int cookie;

            edi.Open(Layer.LinkLayer, parameters);
            edi.FindConnectionPoint(ref iid, out cp);
            cp.Advise(new EdiHost(), out cookie);
            Console.WriteLine("opened " + edi.Description + " (" + edi.Type + "), state " + edi.State + ", layer " + edi.Layer
                + ", local individual address 0x" + edi.LocalIndividualAddress.ToString("X4"));

            // L_Data.req to group 1/1/1, GroupValueWrite 1
            Console.WriteLine("write group telegram: " + edi.Write(Message(0x09, 0x11, 0xBC, 0x00, 0x00, 0x09, 0x01, 0xE1, 0x00, 0x81)));
            // PC_GetValue.req of the local individual address (2 bytes at 01 17)
            Console.WriteLine("PC_GetValue 01 17: " + edi.Write(Message(0x04, 0xAC, 0x02, 0x01, 0x17)));
            // Gives the driver half a second before the history is read.
            Thread.Sleep(500);

            // the diagnostic history: a block of EdiDiagnosticTelegram the host reads and frees
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            int count;
            // The driver stores in slot a pointer to an array of count entries, which the loop
            // reads entry by entry at a stride of size.
            edi.GetMessages(10, out count, slot);
            IntPtr block = Marshal.ReadIntPtr(slot);
            int size = Marshal.SizeOf(typeof(EdiDiagnosticTelegram));
            Console.WriteLine("history of " + count + " telegram(s):");
            for (int i = 0; i < count; i++)
            {
                EdiDiagnosticTelegram t = (EdiDiagnosticTelegram)Marshal.PtrToStructure(new IntPtr(block.ToInt64() + i * size), typeof(EdiDiagnosticTelegram));
                Console.WriteLine("  " + (t.vbReceived != 0 ? "received " : "sent     ") + BitConverter.ToString(t.msg.cData, 0, t.msg.cData[0] + 1).Replace('-', ' '));
            }
            // The block is released with the COM task allocator, and the slot with the HGlobal
            // allocator that created it.
            Marshal.FreeCoTaskMem(block);
            Marshal.FreeHGlobal(slot);
            Console.WriteLine("check communication: " + edi.CheckCommunication(parameters));

            // The sink is removed before Close.
            cp.Unadvise(cookie);
            edi.Close();
            Console.WriteLine("closed, state " + edi.State);
        }
    }
}
