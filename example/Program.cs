using InTheHand.Net;
using InTheHand.Net.Sockets;
using System;
using System.Diagnostics;
using System.Text;
using zaltaVex;

namespace zaltaVexExample
{

    // A calling program's part: check the radio, list and pick a device, connect, send each typed
    // line and print what comes back, then close the link at the end of input.
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // Shows the library's own log lines (TX, connection failed or closed).
            Debug.Listeners.Add(new ConsoleTraceListener());
            if (!ZaltaVex.BluetoothIsEnabled())
            {
                Console.WriteLine("Bluetooth is not enabled.");
                return;
            }
            foreach (BluetoothDeviceInfo device in ZaltaVex.DiscoverDevices(true, true, true, false))
            {
                Console.WriteLine("Found " + device.DeviceName + " [" + device.DeviceAddress + "]");
            }

            ZaltaVex zaltaVex = new ZaltaVex();
            BluetoothAddress address = zaltaVex.BluetoothSelect();
            if (address == null)
            {
                Console.WriteLine("No device selected.");
                return;
            }
            if (!zaltaVex.BluetoothConnect(address, data => Console.WriteLine("RX: " + Encoding.UTF8.GetString(data))))
            {
                Console.WriteLine("Could not connect.");
                return;
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                zaltaVex.SendBluetoothMessage(Encoding.UTF8.GetBytes(line + "\n"));
            }
            zaltaVex.BTConnectionCleanup();
        }
    }
}
