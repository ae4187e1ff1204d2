/*
 * Manages one Bluetooth serial-port link. A device address comes from a picker dialog or from
 * discovery, and BluetoothConnect opens the stream and starts a background reader. The reader
 * passes each chunk of received bytes to a callback supplied by the caller. Sending and cleanup
 * are synchronized on the instance. The reader tears the link down when its stream ends or fails,
 * but only if that stream is still the current one. A pairing handler lives for the span of a
 * connection, and static helpers list devices and check whether a client can be created.
 */
using vallatecUtils;
using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;
using InTheHand.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

namespace zaltaVex
{

    public class ZaltaVex
    {
        /// <summary>
        /// This is the well-known Serial Port Profile service class UUID, 0x1101 on the Bluetooth
        /// base UUID, which Connect uses to find the RFCOMM service.
        /// </summary>
        public Guid SerialPortProfile = new Guid("00001101-0000-1000-8000-00805F9B34FB");
        public BluetoothClient Client = null;
        public Stream Writer = null;
        public string currentMessage = string.Empty;
        public byte[] response = null;
        /// <summary>
        /// Cleanup sets this before closing the stream, so the IOException that the close causes in
        /// the reader is not logged as an unexpected drop.
        /// </summary>
        private volatile bool _closing = false;

        public bool BluetoothConnect(BluetoothAddress btAddr, Action<byte[]> ProcessBluetoothData)
        {
            Client = new BluetoothClient();

            try
            {
                // The handler is registered before Connect so that pairing requested during the
                // connect reaches Win32AuthCallbackHandler. The field keeps it alive until cleanup
                // disposes it.
                authCallBack = new BluetoothWin32Authentication(Win32AuthCallbackHandler);
                Client.Connect(btAddr, SerialPortProfile);
                var stream = Client.GetStream();
                Writer = stream;
                // This is reset after a successful connect because any earlier cleanup left it
                // true, which would hide real read errors on the new link.
                _closing = false;
                // The reader gets the local stream rather than reading the Writer field, so it can
                // later check whether its stream is still the current one.
                ThreadPool.QueueUserWorkItem(o => ReadBluetoothData(stream, ProcessBluetoothData));
                return true;
            }
            catch (SocketException socketErr)
            {
                // Process any errors
                String errCode = "";
                // Codes not listed fall to the generic text. A timeout logs as "BluetoothConnect:
                // Bluetooth connection failed: The device has timed out. (code) -- : message".
                switch (socketErr.SocketErrorCode)
                {
                    case SocketError.AddressAlreadyInUse:
                        errCode = "The device is already in use.";
                        break;
                    case SocketError.AddressNotAvailable:
                        errCode = "The device is not available.";
                        break;
                    case SocketError.AccessDenied:
                        errCode = "The device access is denied.";
                        break;
                    case SocketError.HostDown:
                        errCode = "The device is down.";
                        break;
                    case SocketError.TimedOut:
                        errCode = "The device has timed out.";
                        break;
                    default:
                        errCode = "No error code returned.";
                        break;
                }
                errCode += " (" + socketErr.ErrorCode.ToString() + ") -- ";
                Debug.WriteLine(MethodBase.GetCurrentMethod().Name + ": Bluetooth connection failed: " + errCode + ": " + socketErr.Message);
            }
            catch (Exception e)
            {
                Debug.WriteLine(MethodBase.GetCurrentMethod().Name + ": Bluetooth connection failed: " + e.Message);
            }
            // A failed connect releases the client and handler, and returns false.
            BTConnectionCleanup();
            return false;
        }

        private void ReadBluetoothData(object stream, Action<byte[]> ProcessBluetoothDataRef)
        {
            // This buffer is reused for every read. Each chunk is copied into a new array of
            // exactly bytesRead bytes, so the callback may keep what it receives.
            byte[] bytes = new byte[1024];
            int bytesRead = 0;
            Stream rxStream = (Stream)stream;

            try
            {
                while (true)
                {
                    try
                    {
                        // The read blocks until data arrives. A result of 0 means the remote end
                        // closed the stream, and the check below ends the loop.
                        bytesRead = rxStream.Read(bytes, 0, bytes.Length);

                        if (bytesRead > 0)
                        {
                            byte[] data = new byte[bytesRead];
                            Array.Copy(bytes, 0, data, 0, data.Length);
                            // Runs on a thread-pool thread; an exception thrown here leaves the
                            // loop for the cleanup below.
                            ProcessBluetoothDataRef(data);
                        }
                    }
                    // Ignore IO Errors
                    catch (IOException)
                    {
                        // When _closing is set, the error came from cleanup closing the stream, so
                        // the loop exits without logging.
                        if (!_closing)
                        {
                            System.Diagnostics.Debug.WriteLine(MethodBase.GetCurrentMethod().Name + ": The connection has been closed!!!");
                        }
                        break;
                    }
                    if (bytes == null || bytesRead == 0)
                    {
                        System.Diagnostics.Debug.WriteLine(MethodBase.GetCurrentMethod().Name + ": The connection has been closed!!!");
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.Message + Environment.NewLine + Environment.NewLine
                    + "Stack Trace:" + Environment.NewLine + e.StackTrace);
            }
            finally
            {
                // Every exit, a throwing handler included, tears down this link and no newer one; the
                // lock is the one that the synchronized send and cleanup take.
                lock (this)
                {
                    // If a newer connection has already replaced Writer, this old reader must
                    // leave that link alone. Only the reader of the current stream runs cleanup.
                    if (Writer == rxStream)
                    {
                        BTConnectionCleanup();
                    }
                }
            }
        }

        // Synchronized with cleanup, so the reader thread cannot null Writer mid-send.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SendBluetoothMessage(byte[] message)
        {
            // With no open link the message is only logged and not sent, so callers get no error.
            if (Writer == null)
            {
                Debug.WriteLine("TX: " + message.ByteArrayToHexString());
                return;
            }
            Debug.WriteLine("TX: " + message.ByteArrayToHexString());
            Writer.Write(message, 0, message.Length);
            Writer.Flush();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void BTConnectionCleanup()
        {
            // The flag is set first so that closing the stream below does not produce a logged
            // read error.
            _closing = true;
            if (Client != null)
            {
                // Each resource is nulled after release, so calling cleanup again, or after a
                // failed connect, does nothing more.
                Client.Dispose();
                Client = null;
            }
            if (authCallBack != null)
            {
                authCallBack.Dispose();
                authCallBack = null;
            }
            if (Writer != null)
            {
                Writer.Close();
                Writer = null;
            }
        }

        /// <summary>
        /// Returns null when the dialog is cancelled, so callers must check for null before passing
        /// the result to BluetoothConnect.
        /// </summary>
        public BluetoothAddress BluetoothSelect()
        {
            SelectBluetoothDeviceDialog bldialog = new SelectBluetoothDeviceDialog();
            if (bldialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }

            return bldialog.SelectedDevice.DeviceAddress;
        }

        /// <summary>
        /// This is non-null only from a connect attempt until cleanup runs.
        /// </summary>
        BluetoothWin32Authentication authCallBack = null;

        /// <summary>
        /// Only numeric comparison is handled. For any other method, Confirm is left unset. Spaces
        /// are removed from the passkey so it shows as one run of digits.
        /// </summary>
        private static void Win32AuthCallbackHandler(object sender, BluetoothWin32AuthenticationEventArgs e)
        {
            if (e.AuthenticationMethod == BluetoothAuthenticationMethod.NumericComparison)
            {
                MessageBoxResult result = System.Windows.MessageBox.Show("The device " + e.Device.DeviceName + " [" + e.Device.DeviceAddress.ToString().MacWithColons() + "]" +
                    "  is wanting to pair." + Environment.NewLine + "Confirm the device is displaying this 6-digit number on the screen: " +
                    e.NumberOrPasskeyAsString.Replace(" ", "") + " and click Yes.",
                    "Bluetooth", MessageBoxButton.YesNo, MessageBoxImage.Question);

                // do the comparison and display the result to the user
                if (result == MessageBoxResult.Yes)
                {
                    // Answering No leaves Confirm at its default, so the pairing is not confirmed.
                    e.Confirm = true;
                }
            }
        }

        public static List<BluetoothDeviceInfo> DiscoverDevices(bool authenticated, bool remembered, bool unknown, bool discovered_only)
        {
            using (BluetoothClient deviceClient = new BluetoothClient())
            {
                // Discovery returns at most 255 devices, and the four flags are passed through
                // unchanged. The client is disposed once the list has been built.
                return deviceClient.DiscoverDevices(255, authenticated, remembered, unknown, discovered_only).ToList();
            }
        }

        /// <summary>
        /// Constructing a client is used as the test. If the constructor throws, as when no usable
        /// radio or stack exists, the message is logged and false is returned.
        /// </summary>
        public static bool BluetoothIsEnabled()
        {
            try
            {
                BluetoothClient client = new BluetoothClient();
                if (client != null)
                {
                    client.Dispose();
                    return true;
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }

            return false;
        }
    }
}
