/*
 * Runs the library against the stub radio: every test writes a devices file, points
 * BLUETOOTH_DEVICES at it, and listens on a loopback port that plays the device's serial link.
 * Connect pairs the library's outgoing connection with the listener's accepted socket, so the test
 * can send to and read from the library's side. Library log lines go through Debug into a
 * StringWriter, and tests check that text for the hex of sent bytes and for connect errors. The
 * constructor must run first, because it sets the environment variable, starts the listener and
 * writes the default device that Port and Connect depend on.
 */
using InTheHand.Net;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using zaltaVex;

namespace zaltaVexTests
{

    // Each test has a stand-in radio (a devices file) and a device on a loopback port.
    public class ZaltaVexTests : IDisposable
    {
        private readonly string _devicesFile = Path.GetTempFileName();
        private readonly StringWriter _log = new StringWriter();
        private readonly TraceListener _listener;
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads after Start.
        /// </summary>
        private readonly TcpListener _device = new TcpListener(IPAddress.Loopback, 0);

        public ZaltaVexTests()
        {
            _listener = new TextWriterTraceListener(_log);
            Debug.Listeners.Add(_listener);
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", _devicesFile);
            _device.Start();
            Radio("001122AABBCC " + Port + " paired Meter");
        }

        public void Dispose()
        {
            // Debug.Listeners is shared by the whole process, so the listener is removed here to
            // keep one test's log out of the next test's log.
            Debug.Listeners.Remove(_listener);
            _device.Stop();
            File.Delete(_devicesFile);
        }

        private int Port
        {
            get { return ((IPEndPoint)_device.LocalEndpoint).Port; }
        }

        private void Radio(params string[] devices)
        {
            File.WriteAllLines(_devicesFile, devices);
        }

        private ZaltaVex Connect(Action<byte[]> handler, out Socket device)
        {
            ZaltaVex zaltaVex = new ZaltaVex();
            // The listener's backlog completes the TCP connect before AcceptSocket runs, so
            // calling BluetoothConnect first does not block. Index 0 is the constructor's single
            // paired device, "Meter".
            zaltaVex.BluetoothConnect(ZaltaVex.DiscoverDevices(true, false, false, false)[0].DeviceAddress, handler);
            device = _device.AcceptSocket();
            // Without this timeout, a Receive call in a test would block forever if no data
            // arrived.
            device.ReceiveTimeout = 5000;
            return zaltaVex;
        }

        [Fact]
        public void BluetoothIsEnabledOnlyWithARadio()
        {
            Assert.True(ZaltaVex.BluetoothIsEnabled());
            // With the variable cleared, the stub's BluetoothClient constructor throws
            // PlatformNotSupportedException, and the assertion expects false instead of an
            // exception.
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", null);
            Assert.False(ZaltaVex.BluetoothIsEnabled());
        }

        [Fact]
        public void DiscoverDevicesListsTheKindsAskedFor()
        {
            TcpListener gone = new TcpListener(IPAddress.Loopback, 0);
            gone.Start();
            gone.Stop();
            // The port of "Remembered" is taken from a listener that was started and stopped, so
            // no one accepts on it and the stub counts that device as out of range.
            Radio("000000000001 " + Port + " paired Paired", "000000000002 " + ((IPEndPoint)gone.LocalEndpoint).Port + " remembered Remembered",
                "000000000003 " + Port + " unknown Stranger");
            Func<bool, bool, bool, bool, string> names = (a, r, u, d) => string.Join(",", ZaltaVex.DiscoverDevices(a, r, u, d).Select(i => i.DeviceName));
            Assert.Equal("Paired", names(true, false, false, false));
            // "remembered" matches every state except unknown, so the paired device is listed here
            // as well.
            Assert.Equal("Paired,Remembered", names(false, true, false, false));
            Assert.Equal("Stranger", names(false, false, true, false));
            // "Remembered" passes the kind filter but fails the range check on its closed port,
            // which leaves "Paired,Stranger".
            Assert.Equal("Paired,Stranger", names(true, true, true, true));
        }

        [Fact]
        public void BluetoothSelectGivesTheHighlightedDeviceOrNull()
        {
            Radio("000000000001 1 paired First", "000000000002 2 paired Second");
            Assert.Equal("000000000002", Pick(form =>
            {
                form.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
                // Index 1 is "Second", and its address prints as twelve hex digits, giving
                // "000000000002".
                form.AcceptButton.PerformClick();
            }).ToString());
            Assert.Null(Pick(form => form.CancelButton.PerformClick()));
        }

        private BluetoothAddress Pick(Action<Form> answer)
        {
            // BluetoothSelect blocks in a modal ShowDialog, so the answer comes from a WinForms
            // timer whose Tick runs inside the dialog's message loop. The timer is stopped before
            // answering, so each dialog gets only one answer.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    if (Application.OpenForms.Count > 0)
                    {
                        timer.Stop();
                        answer(Application.OpenForms[0]);
                    }
                };
                timer.Start();
                return new ZaltaVex().BluetoothSelect();
            }
        }

        [Fact]
        public void DataReachesTheHandlerAndTheDeviceClosingCleansUp()
        {
            BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
            Socket device;
            ZaltaVex zaltaVex = Connect(received.Add, out device);
            device.Send(new byte[] { 1, 2, 3 });
            byte[] data;
            // TryTake waits up to 5000 ms, so the test fails instead of hanging when the handler
            // is never called.
            Assert.True(received.TryTake(out data, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, data);
            device.Close();
            // Closing the far end must lead the library to drop both Client and Writer within five
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => zaltaVex.Client == null && zaltaVex.Writer == null, 5000));
        }

        [Fact]
        public void SendBluetoothMessageWritesToTheDeviceAndLogsHex()
        {
            // This call has no connection, yet it must still log the hex "480A" and must not
            // throw.
            new ZaltaVex().SendBluetoothMessage(new byte[] { 0x48, 0x0A });
            Assert.Contains("TX: 480A", _log.ToString());
            Socket device;
            ZaltaVex zaltaVex = Connect(data => { }, out device);
            zaltaVex.SendBluetoothMessage(new byte[] { 0x48, 0x49 });
            Assert.Contains("TX: 4849", _log.ToString());
            byte[] buffer = new byte[2];
            Assert.Equal(2, device.Receive(buffer));
            Assert.Equal(new byte[] { 0x48, 0x49 }, buffer);
        }

        [Fact]
        public void BTConnectionCleanupClosesTheLinkOnce()
        {
            Socket device;
            ZaltaVex zaltaVex = Connect(data => { }, out device);
            zaltaVex.BTConnectionCleanup();
            // A zero-byte Receive means the library's side shut the connection down.
            Assert.Equal(0, device.Receive(new byte[1]));
            Assert.Null(zaltaVex.Writer);
            // A second cleanup must not throw and must leave Client null.
            zaltaVex.BTConnectionCleanup();
            Assert.Null(zaltaVex.Client);
        }

        [Fact]
        public void ConnectFailuresAreLoggedNotThrown()
        {
            ZaltaVex zaltaVex = new ZaltaVex();
            BluetoothAddress address = ZaltaVex.DiscoverDevices(true, false, false, false)[0].DeviceAddress;
            // With an empty devices file, the stub's Connect cannot find the address and throws
            // SocketException 10049, whose message is expected in the log.
            Radio();
            zaltaVex.BluetoothConnect(address, data => { });
            Assert.Contains("The device is not available. (10049)", _log.ToString());
            Radio("001122AABBCC " + Port + " paired Meter");
            // Once the listener is stopped, the port refuses the connection; the failure is logged
            // and Writer stays null.
            _device.Stop();
            zaltaVex.BluetoothConnect(address, data => { });
            Assert.Contains("refused", _log.ToString());
            Assert.Null(zaltaVex.Writer);
        }
    }
}
