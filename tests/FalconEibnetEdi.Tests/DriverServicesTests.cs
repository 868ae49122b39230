/*
 * Tests the EibnetEdi services other than plain telegram traffic: the local individual address,
 * the diagnostic history, CheckCommunication, the driver lock, reconnecting and the telegram log.
 * A DriverTests instance is used as the fixture; its constructor starts a gateway on a free
 * loopback port and Dispose stops it. Each test opens edi with driver.Parameters() and closes it
 * in finally, so the gateway channel is released even when an assert fails. Where replies arrive
 * asynchronously, a Sink advised on edi collects the delivered messages.
 * TelegramsAndErrorsAreLogged changes the registry, an environment variable and Console.Error, and
 * puts each back in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Eiba.Interop.FalconInterfaces;
using Eiba.Interop.FalconInternalInterfaces;
using FalconEibnetEdi;
using Microsoft.Win32;
using Xunit;

namespace FalconEibnetEdi.Tests
{
    /// <summary>
    /// The driver's other jobs for a host: local address, diagnostics, communication check, driver lock,
    /// reconnect and the telegram log.
    /// </summary>
    public class DriverServicesTests : IDisposable
    {
        /// <summary>
        /// Reused only for its gateway and lifetime, not for its own tests.
        /// </summary>
        readonly DriverTests driver = new DriverTests();
        readonly EibnetEdi edi = new EibnetEdi();

        public void Dispose()
        {
            driver.Dispose();
        }

        [Fact]
        public void LocalIndividualAddressIsReadAndWritten()
        {
            edi.Open(Layer.LinkLayer, driver.Parameters());
            int cookie;
            Sink sink = Sink.Advise(edi, out cookie);
            try
            {
                Assert.Equal(DeviceWriteError.NoError, edi.Write(DriverTests.Message(0x04, 0xAC, 0x02, 0x01, 0x17)));
                // sink.Next skips messages until one starts with the five given bytes;
                // Skip(5).Take(2) then takes the two bytes after that prefix, here the address
                // 0x11 0xFA.
                Assert.Equal(new byte[] { 0x11, 0xFA }, sink.Next(0x06, 0xAB, 0x02, 0x01, 0x17).Skip(5).Take(2));

                Assert.Equal(DeviceWriteError.NoError, edi.Write(DriverTests.Message(0x06, 0xA6, 0x02, 0x01, 0x17, 0x12, 0x34)));
                // the first additional individual address, the one of the first tunnel
                Assert.Equal(new byte[] { 0x12, 0x34 }, driver.gateway.Properties[53][0]);
                // After the set, the driver's own property and a fresh read both report 0x1234.
                Assert.Equal(0x1234, edi.LocalIndividualAddress);
                edi.Write(DriverTests.Message(0x04, 0xAC, 0x02, 0x01, 0x17));
                Assert.Equal(new byte[] { 0x12, 0x34 }, sink.Next(0x06, 0xAB, 0x02, 0x01, 0x17).Skip(5).Take(2));

                // answered by the driver itself
                Assert.Equal(DeviceWriteError.NoError, edi.Write(DriverTests.Message(0x04, 0xAC, 0x02, 0x00, 0x4E)));
                // The reply must start with the five request bytes followed by 0x09 0x1A.
                Assert.NotNull(sink.Next(0x06, 0xAB, 0x02, 0x00, 0x4E, 0x09, 0x1A));

                // a set that the gateway refuses or does not confirm is reported and changes nothing
                driver.gateway.RefuseConnects = true;
                // With connects refused, and then with property requests left unanswered, the set
                // must fail with GeneralError, and LocalIndividualAddress must keep 0x1234.
                Assert.Equal(DeviceWriteError.GeneralError, edi.Write(DriverTests.Message(0x06, 0xA6, 0x02, 0x01, 0x17, 0x56, 0x78)));
                driver.gateway.RefuseConnects = false;
                driver.gateway.AnswerPropertyRequests = false;
                Assert.Equal(DeviceWriteError.GeneralError, edi.Write(DriverTests.Message(0x06, 0xA6, 0x02, 0x01, 0x17, 0x56, 0x78)));
                Assert.Equal(0x1234, edi.LocalIndividualAddress);
            }
            finally
            {
                edi.Close();
            }
        }

        /// <summary>
        /// GetMessages writes the entry count, at most max, into n and stores a pointer to a
        /// CoTaskMem block of n consecutive EdiDiagnosticTelegram structs in the caller's slot.
        /// Entry i is copied from block + i × size, e.g. with n = 2, from block and block + size.
        /// The block is freed with FreeCoTaskMem, and the slot is freed with FreeHGlobal in
        /// finally.
        /// </summary>
        EdiDiagnosticTelegram[] History(int max)
        {
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            try
            {
                int n;
                edi.GetMessages(max, out n, slot);
                IntPtr block = Marshal.ReadIntPtr(slot);
                int size = Marshal.SizeOf(typeof(EdiDiagnosticTelegram));
                EdiDiagnosticTelegram[] history = Enumerable.Range(0, n)
                    .Select(i => (EdiDiagnosticTelegram)Marshal.PtrToStructure(new IntPtr(block.ToInt64() + i * size), typeof(EdiDiagnosticTelegram)))
                    .ToArray();
                Marshal.FreeCoTaskMem(block);
                return history;
            }
            finally
            {
                Marshal.FreeHGlobal(slot);
            }
        }

        [Fact]
        public void DiagnosticHistoryHoldsTheNewestTelegrams()
        {
            edi.Open(Layer.LinkLayer, driver.Parameters());
            try
            {
                edi.Write(DriverTests.Message(DriverTests.Emi2GroupWrite));
                Thread.Sleep(200);
                EdiDiagnosticTelegram[] history = History(10);
                // One write gives two entries: the sent telegram with vbReceived 0, then its
                // confirm, second byte 0x2E, with vbReceived -1 (the VARIANT_BOOL true value); the
                // 200 ms sleep gives the confirm time to arrive.
                Assert.Equal(2, history.Length);
                Assert.Equal(DriverTests.Emi2GroupWrite, history[0].msg.cData.Take(10));
                Assert.Equal(0, history[0].vbReceived);
                Assert.Equal(0x2E, history[1].msg.cData[1]);
                Assert.Equal(-1, history[1].vbReceived);
                // The max argument caps the count: asking for one entry gives one.
                Assert.Single(History(1));

                edi.ClearMessages();
                Assert.Empty(History(10));
                // With BufferSize 2, two writes make four entries (send, confirm, send, confirm),
                // and only the newest two stay: the second write (0x11) and its confirm (0x2E),
                // both ending in data byte 0x80 rather than the first write's 0x81.
                edi.BufferSize = 2;
                edi.Write(DriverTests.Message(DriverTests.Emi2GroupWrite));
                Thread.Sleep(200);
                edi.Write(DriverTests.Message(0x09, 0x11, 0xBC, 0x00, 0x00, 0x09, 0x01, 0xE1, 0x00, 0x80));
                Thread.Sleep(200);
                history = History(10);
                Assert.Equal(new byte[] { 0x11, 0x2E }, history.Select(t => t.msg.cData[1]));
                Assert.Equal(new byte[] { 0x80, 0x80 }, history.Select(t => t.msg.cData[9]));
            }
            finally
            {
                edi.Close();
            }
        }

        [Fact]
        public void CheckCommunicationProbesTheGateway()
        {
            // CheckCommunication must leave no channel open on the gateway and must also succeed
            // while edi holds a connection; a bare address throws ArgumentException, and an
            // endpoint that never answers gives Busy.
            Assert.Equal(CommunicationFlags.Ok, edi.CheckCommunication(driver.Parameters()));
            Assert.Equal(0, driver.gateway.OpenChannelCount);
            edi.Open(Layer.LinkLayer, driver.Parameters());
            Assert.Equal(CommunicationFlags.Ok, edi.CheckCommunication(driver.Parameters()));
            edi.Close();

            Assert.Throws<ArgumentException>(() => edi.CheckCommunication("127.0.0.1"));
            using (Socket silent = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                silent.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                Assert.Equal(CommunicationFlags.Busy, edi.CheckCommunication(DriverTests.Parameters(((IPEndPoint)silent.LocalEndPoint).Port)));
            }
        }

        [Fact]
        public void DriverLockIsCountedWithTheOpens()
        {
            DeviceOpenError error = DeviceOpenError.AccessFailed;
            // OpenDriver counts one use without opening a gateway channel.
            edi.OpenDriver(driver.Parameters(), ref error);
            Assert.Equal(DeviceOpenError.NoError, error);
            Assert.Equal(1, edi.UsageCount);
            Assert.Equal(0, driver.gateway.OpenChannelCount);

            EibnetEdi link = new EibnetEdi();
            link.Open(Layer.LinkLayer, driver.Parameters());
            // The second instance's Open shares the same connector, so edi's count rises to 2;
            // after link closes, the driver lock keeps the channel open and edi Connected, and
            // CloseDriver drops the last use and disconnects.
            Assert.Equal(2, edi.UsageCount);
            link.Close();
            Assert.Equal(1, driver.gateway.OpenChannelCount);
            Assert.Equal(ConnectionState.Connected, edi.State);

            edi.CloseDriver();
            Assert.Equal(0, driver.gateway.OpenChannelCount);
            Assert.Equal(ConnectionState.NotConnected, edi.State);
        }

        [Fact]
        public void BrokenConnectionIsReconnectedOnce()
        {
            edi.Open(Layer.LinkLayer, driver.Parameters());
            int cookie;
            Sink sink = Sink.Advise(edi, out cookie);
            try
            {
                // a write the gateway does not ack makes the heartbeat check at once
                driver.gateway.ForgetChannel(driver.gateway.LastChannel);
                edi.Write(DriverTests.Message(DriverTests.Emi2GroupWrite));
                for (int i = 0; i < 100 && driver.gateway.OpenChannelCount == 0; i++)
                    Thread.Sleep(100);
                Assert.Equal(2, driver.gateway.ConnectRequestCount);
                Assert.Equal(ConnectionState.Connected, edi.State);

                // With connects refused, the reconnect fails; the host gets a LifeTimeInfo message
                // with ValidTimeout at byte 4, and the state becomes NotConnected.
                driver.gateway.RefuseConnects = true;
                driver.gateway.ForgetChannel(driver.gateway.LastChannel);
                edi.Write(DriverTests.Message(DriverTests.Emi2GroupWrite));
                byte[] lifetime = sink.Next((byte)InternalMessageType.LifeTimeInfo);
                Assert.Equal((byte)EdiLifeTimeInfo.ValidTimeout, lifetime[4]);
                Assert.Equal(ConnectionState.NotConnected, edi.State);
            }
            finally
            {
                edi.Close();
            }
        }

        [Fact]
        public void TelegramsAndErrorsAreLogged()
        {
            // A fresh directory per run keeps log files from other runs out of the file checks
            // below.
            string dir = Path.Combine(Path.GetTempPath(), "eiba-log-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            TextWriter stderr = Console.Error;
            StringWriter errors = new StringWriter();
            object oldDir;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Eiba s.c.\\EibaLog"))
            {
                oldDir = key.GetValue("LogfileDir");
                // The old LogfileDir value is kept so finally can restore it; null means there was
                // none.
                key.SetValue("LogfileDir", dir);
            }
            Environment.SetEnvironmentVariable("EIBA_LOG_ON", "1");
            try
            {
                edi.Open(Layer.LinkLayer, driver.Parameters());
                edi.Write(DriverTests.Message(DriverTests.Emi2GroupWrite));
                edi.Close();

                // Exactly one log file named Telegrams_ plus eight lowercase hex digits is
                // expected.
                string[] logs = Directory.GetFiles(dir, "Telegrams_*.hlg");
                Assert.Single(logs);
                Assert.Matches(@"^Telegrams_[0-9a-f]{8}\.hlg$", Path.GetFileName(logs[0]));
                // The sent telegram is logged without its leading 0x09: from 0x11 to 0x81, each
                // byte followed by a space, after a tab; the confirm's line contains 0x2E 0xBC.
                Assert.Contains(File.ReadAllLines(logs[0]), line => line.EndsWith("\t0x11 0xBC 0x00 0x00 0x09 0x01 0xE1 0x00 0x81 "));
                Assert.Contains(File.ReadAllLines(logs[0]), line => line.Contains("\t0x2E 0xBC"));

                // Console.Error is redirected to capture the message for the malformed parameter
                // string; finally restores it.
                Console.SetError(errors);
                Assert.Throws<ArgumentException>(() => edi.Open(Layer.LinkLayer, "no quotes"));
                Assert.Contains("ERROR: Illegal ParamString: \"no quotes\"", errors.ToString());
            }
            finally
            {
                Console.SetError(stderr);
                Environment.SetEnvironmentVariable("EIBA_LOG_ON", null);
                Directory.Delete(dir, true);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Eiba s.c.\\EibaLog"))
                {
                    // If there was no value before, it is deleted instead of being set to null.
                    if (oldDir == null)
                        key.DeleteValue("LogfileDir", false);
                    else
                        key.SetValue("LogfileDir", oldDir);
                }
            }
        }
    }
}
