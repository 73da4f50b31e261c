using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace SyneFen
{
    /// <summary>
    /// The one serial link to the OptoSpin controller. A command is written as hex tokens
    /// ("00 48 e2 4") and sent as those bytes. Each reply starts with the number of bytes that
    /// follow it, then a status byte (0 for success, else an error code), then the data, so the
    /// first data byte is at index 2. One exchange runs at a time.
    /// </summary>
    public class OptoSpinCOMInterface
    {
        public static OptoSpinCOMInterface Instance { get; } = new OptoSpinCOMInterface();

        public delegate T ProcessResponseDelegate<T>(byte[] response);

        private const int ReplyTimeout = 500;
        // Steps, moves and wheel detection wait for the wheels before the controller answers.
        private const int LongReplyTimeout = 5000;

        private readonly object exchangeLock = new object();
        private SerialPort port;
        private string lastError = "";

        public int OptoSpin_Major_Version { get; private set; }
        public int OptoSpin_Minor_Version { get; private set; }

        public bool IsPortOpen
        {
            get
            {
                return port != null && port.IsOpen;
            }
        }

        public string GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// Opens the port and asks the controller for its version. Any failure leaves the port
        /// closed.
        /// </summary>
        public bool TryOpenPort(string portName)
        {
            if (portName == null)
            {
                lastError = "No COM port selected!";
                return false;
            }
            ClosePort();
            try
            {
                port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
                port.Open();
            }
            catch (Exception e)
            {
                lastError = "Could not open " + portName + ": " + e.Message;
                ClosePort();
                return false;
            }
            byte[] response;
            if (!TrySendCommandAndGetResponse("00 04", out response) || response.Length < 4 || response[1] != 0)
            {
                lastError = "No OptoSpin answered on " + portName + "!";
                ClosePort();
                return false;
            }
            OptoSpin_Major_Version = response[2];
            OptoSpin_Minor_Version = response[3];
            return true;
        }

        public void ClosePort()
        {
            lock (exchangeLock)
            {
                port?.Close();
                port = null;
            }
        }

        public bool TrySendCommandAndGetResponse(string command, out byte[] response)
        {
            return TryExchange(command, ReplyTimeout, out response);
        }

        /// <summary>
        /// Sends a command and, on success, puts processResponse's answer into result. An error
        /// code from the controller goes to errorHandler, whose answer decides; without one, and
        /// when the exchange itself fails, a message box titled errorTitle is shown.
        /// </summary>
        public bool TrySendCommandAndProcessResponse<T>(string command, string errorTitle, ProcessResponseDelegate<T> processResponse,
            out T result, bool longTimeout = false, Func<byte, bool> errorHandler = null)
        {
            result = default(T);
            byte[] response;
            if (!TryExchange(command, longTimeout ? LongReplyTimeout : ReplyTimeout, out response))
            {
                ShowError(lastError, errorTitle);
                return false;
            }
            byte status = response[1];
            if (status != 0)
            {
                lastError = "Error code: 0x" + status.ToString("x");
                if (errorHandler == null)
                {
                    ShowError(lastError, errorTitle);
                    return false;
                }
                if (!errorHandler(status))
                    return false;
            }
            result = processResponse(response);
            return true;
        }

        private bool TryExchange(string command, int timeout, out byte[] response)
        {
            response = null;
            byte[] bytes;
            try
            {
                bytes = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                    .Select(token => token.Length <= 2 ? Convert.ToByte(token, 16) : throw new FormatException()).ToArray();
            }
            catch (FormatException)
            {
                lastError = "Invalid command: " + command;
                return false;
            }
            lock (exchangeLock)
            {
                if (!IsPortOpen)
                {
                    lastError = "The COM port is not open!";
                    return false;
                }
                try
                {
                    port.DiscardInBuffer();
                    port.ReadTimeout = timeout;
                    port.Write(bytes, 0, bytes.Length);
                    int length = port.ReadByte();
                    if (length < 1)
                    {
                        lastError = "Invalid response from the OptoSpin!";
                        return false;
                    }
                    response = new byte[length + 1];
                    response[0] = (byte)length;
                    for (int read = 1; read <= length; )
                        read += port.Read(response, read, length + 1 - read);
                    return true;
                }
                catch (Exception e) when (e is TimeoutException || e is InvalidOperationException || e is System.IO.IOException)
                {
                    response = null;
                    lastError = "No response from the OptoSpin: " + e.Message;
                    return false;
                }
            }
        }

        private static void ShowError(string message, string title)
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
