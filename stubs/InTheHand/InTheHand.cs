// Stand-in for 32feet.NET 3.x (InTheHand.Net.Personal) and the Bluetooth radio, which no machine here has.
// The radio is the text file that the environment variable BLUETOOTH_DEVICES names, one device a line,
// "address port state name" (state: paired, remembered or unknown; '#' starts a comment); a device's
// serial-port service is that TCP port on this machine's loopback.
using InTheHand.Net;
using InTheHand.Net.Sockets;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace InTheHand.Net
{

    public class BluetoothAddress
    {
        private readonly long _address;

        internal BluetoothAddress(string address)
        {
            _address = long.Parse(address, NumberStyles.HexNumber);
        }

        public override string ToString()
        {
            return _address.ToString("X12");
        }
    }
}

namespace InTheHand.Net.Sockets
{

    public class BluetoothDeviceInfo
    {
        internal int Port;
        internal string State;

        public string DeviceName { get; internal set; }
        public BluetoothAddress DeviceAddress { get; internal set; }
    }

    public class BluetoothClient : IDisposable
    {
        private readonly List<BluetoothDeviceInfo> _devices = new List<BluetoothDeviceInfo>();
        private TcpClient _connection = null;

        public BluetoothClient()
        {
            string path = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
            if (path == null || !File.Exists(path))
            {
                throw new PlatformNotSupportedException("No Bluetooth radio: BLUETOOTH_DEVICES names no devices file.");
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('#')[0].Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 4)
                {
                    _devices.Add(new BluetoothDeviceInfo { DeviceAddress = new BluetoothAddress(fields[0]), Port = int.Parse(fields[1]), State = fields[2], DeviceName = fields[3].Trim() });
                }
            }
        }

        /// <summary>
        /// This stub does no radio inquiry: devices come from the file, and discoverableOnly only
        /// means that the device's loopback port accepts a TCP connection right now.
        /// </summary>
        public BluetoothDeviceInfo[] DiscoverDevices(int maxDevices, bool authenticated, bool remembered, bool unknown, bool discoverableOnly)
        {
            return _devices.Where(d => (authenticated && d.State == "paired") || (remembered && d.State != "unknown") || (unknown && d.State == "unknown"))
                .Where(d => !discoverableOnly || InRange(d)).Take(maxDevices).ToArray();
        }

        // A device is in range when its port accepts a connection now.
        private static bool InRange(BluetoothDeviceInfo device)
        {
            try
            {
                using (TcpClient probe = new TcpClient())
                {
                    probe.Connect(IPAddress.Loopback, device.Port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// This stub ignores the service Guid, whereas 32feet uses it to look up the device's
        /// service; here the port from the devices file is used instead.
        /// </summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            BluetoothDeviceInfo device = _devices.FirstOrDefault(d => d.DeviceAddress.ToString() == address.ToString());
            if (device == null)
            {
                throw new SocketException(10049);
            }
            _connection = new TcpClient();
            _connection.Connect(IPAddress.Loopback, device.Port);
        }

        public Stream GetStream()
        {
            return _connection.GetStream();
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Close();
            }
        }
    }
}

namespace InTheHand.Net.Bluetooth
{

    public enum BluetoothAuthenticationMethod
    {
        NumericComparison
    }

    public class BluetoothWin32AuthenticationEventArgs : EventArgs
    {
        public BluetoothAuthenticationMethod AuthenticationMethod { get; private set; }
        public BluetoothDeviceInfo Device { get; private set; }
        public string NumberOrPasskeyAsString { get; private set; }
        public bool Confirm { get; set; }
    }

    // Pairing is the Windows Bluetooth stack's part: the handler is kept and never raised here.
    public class BluetoothWin32Authentication : IDisposable
    {
        private EventHandler<BluetoothWin32AuthenticationEventArgs> _handler;

        public BluetoothWin32Authentication(EventHandler<BluetoothWin32AuthenticationEventArgs> handler)
        {
            _handler = handler;
        }

        public void Dispose()
        {
            _handler = null;
        }
    }
}

namespace InTheHand.Windows.Forms
{

    // Lists the radio's devices; OK gives the highlighted one (the first when it opens).
    public class SelectBluetoothDeviceDialog
    {
        public BluetoothDeviceInfo SelectedDevice { get; private set; }

        public DialogResult ShowDialog()
        {
            BluetoothDeviceInfo[] devices = new BluetoothClient().DiscoverDevices(255, true, true, true, false);
            using (Form form = new Form { Text = "Select Bluetooth Device" })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                list.Items.AddRange(devices.Select(d => d.DeviceName + " [" + d.DeviceAddress + "]").ToArray());
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
                form.Controls.AddRange(new Control[] { list, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (devices.Length > 0)
                {
                    list.SelectedIndex = 0;
                }
                if (form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0)
                {
                    SelectedDevice = devices[list.SelectedIndex];
                    return DialogResult.OK;
                }
                return DialogResult.Cancel;
            }
        }
    }
}
