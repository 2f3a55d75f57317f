/*
 * Manages a TCP link to a text display panel at a given IP and port. It builds a NetworkClient,
 * sets its connected and connecting flags from that client's callbacks, and passes connect,
 * disconnect and error events on to its own subscribers. Text goes out as one 17-byte frame: a
 * header, a colour byte, an eight-byte text field padded with spaces, and a fixed trailer. When
 * the client reports a disconnect, the panel is pinged and reconnected if it answers. ConnectPanel
 * must run first, because DiconnectPanel and untested sends use the client it creates.
 */
using AccessUtils;
using NetworkClient;
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;


namespace PanelDeviceConnection
{
    /// <summary>
    /// Each value goes into the frame as its colour byte through Convert.ToByte.
    /// </summary>
    public enum TextColor
    {
        Red = 0x11,
        Green = 0x12,
        Amber = 0x13
    };

    public class PanelConnection
    {
        #region Callbacks

        public delegate void OnConnectDelegate(object Sender);
        private event OnConnectDelegate OnConnectEvent;
        public event OnConnectDelegate OnConnect
        {
            add { OnConnectEvent += value; }
            remove { OnConnectEvent -= value; }
        }

        /// <summary>
        /// EndPoint is null when DiconnectPanel raises this event; otherwise it is the endpoint the
        /// client passed.
        /// </summary>
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);
        private event OnDisconnectDelegate OnDisconnectEvent;
        public event OnDisconnectDelegate OnDisconnect
        {
            add { OnDisconnectEvent += value; }
            remove { OnDisconnectEvent -= value; }
        }

        public delegate void OnErrorDelegate(object Sender, Exception Exception);
        private event OnErrorDelegate OnErrorEvent;
        public event OnErrorDelegate OnError
        {
            add { OnErrorEvent += value; }
            remove { OnErrorEvent -= value; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Null until the first ConnectPanel, which replaces it with a new client on each call.
        /// </summary>
        private NetworkClient.NetworkClient _tcpClient;
        private string _ipPanel;
        private int _portPanel;
        private bool _connected;
        /// <summary>
        /// Set by ConnectPanel and cleared by the connect, disconnect or error callback, so
        /// SendTextTodisplay does not start a second attempt while one is pending.
        /// </summary>
        private bool _isTryingConnect;

        public string IpPanel
        {
            get { return _ipPanel; }
        }

        public bool Connected
        {
            get { return _connected; }
        }

        #endregion

        #region Constructor

        public PanelConnection(string ipPanel, int portPanel)
        {
            _ipPanel = ipPanel;
            _portPanel = portPanel;
            _connected = false;
            _isTryingConnect = false;
        }

        #endregion

        /// <summary>
        /// Returns true only for a Success reply; a null reply or a PingException gives false.
        /// </summary>
        public bool Ping()
        {
            Ping pingPanel = new Ping();

            try
            {
                PingReply reply = pingPanel.Send(_ipPanel);
                if (reply == null)
                {
                    return false;
                }
                return reply.Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
        }

        /// <summary>
        /// The flags only change later, when the client's callbacks fire; this method returns
        /// before the connection completes.
        /// </summary>
        public void ConnectPanel()
        {
            _isTryingConnect = true;
            _tcpClient = new NetworkClient.NetworkClient(_ipPanel, _portPanel);
            _tcpClient.OnDataReceivedByte += _tcpClient_OnDataReceivedByte;
            _tcpClient.OnDisconnect += _tcpClient_OnDisconnect;
            _tcpClient.OnConnect += _tcpClient_OnConnect;
            _tcpClient.OnError += _tcpClient_OnError;

            _tcpClient.ConnectSocket();
            _tcpClient.SartAsynchonousReceive();
        }

        /// <summary>
        /// Clears both flags before disconnecting, detaches the handlers so later callbacks from
        /// this client no longer reach this object, then raises OnDisconnect with a null endpoint.
        /// </summary>
        public void DiconnectPanel()
        {
            _isTryingConnect = false;
            _connected = false;
            _tcpClient.Disconnect();

            _tcpClient.OnDataReceivedByte -= _tcpClient_OnDataReceivedByte;
            _tcpClient.OnDisconnect -= _tcpClient_OnDisconnect;
            _tcpClient.OnConnect -= _tcpClient_OnConnect;
            _tcpClient.OnError -= _tcpClient_OnError;

            if (OnDisconnectEvent != null)
                OnDisconnectEvent(this, null);
        }

        /// <summary>
        /// An error ends a pending attempt but leaves _connected unchanged.
        /// </summary>
        private void _tcpClient_OnError(object Sender, Exception Exception)
        {
            _isTryingConnect = false;
            if (OnErrorEvent != null)
                OnErrorEvent(this, Exception);
        }

        /// <summary>
        /// Passes on the client's Sender rather than this object.
        /// </summary>
        private void _tcpClient_OnConnect(object Sender)
        {
            _isTryingConnect = false;
            _connected = true;
            if (OnConnectEvent != null)
                OnConnectEvent(Sender);
        }

        /// <summary>
        /// After notifying subscribers, this reconnects only if the panel answers one ping; if it
        /// does not, nothing here retries.
        /// </summary>
        private void _tcpClient_OnDisconnect(object Sender, IPEndPoint EndPoint)
        {
            _isTryingConnect = false;
            _connected = false;
            if (OnDisconnectEvent != null)
                OnDisconnectEvent(Sender, EndPoint);

            if (Ping())
                ConnectPanel();
        }

        private void _tcpClient_OnDataReceivedByte(object Sender, byte[] message, int numberBytes, bool asynchonousMode)
        {

        }

        #region public methods

        /// <summary>
        /// When testConnection is set, an unreachable panel aborts the send. A reachable panel that
        /// is neither connected nor connecting triggers ConnectPanel and returns without sending,
        /// so that text is dropped. Any exception, including one from an unset client, is reported
        /// through OnError.
        /// </summary>
        public void SendTextTodisplay(string text, TextColor color, bool testConnection)
        {
            try
            {
                if (testConnection && !Ping())
                {
                    AccessUtils.AccessUtils.Log.Debug("SendText to Display -> testConnection and not pinging, going return!");
                    return;
                }
                else if (testConnection && Ping())
                {
                    AccessUtils.AccessUtils.Log.Debug("SendText to Display -> testConnection and pinging!");
                    // While an attempt is pending, execution falls through and sends on the
                    // pending client.
                    if (!_connected && !_isTryingConnect)
                    {
                        AccessUtils.AccessUtils.Log.Debug("SendText to Display -> not connected and not trying connect, going return!");
                        ConnectPanel();
                        return;
                    }
                }

                AccessUtils.AccessUtils.Log.Debug("Sending text to display : " + text);
                byte[] beginText = { 0x0f, 0x20, 0x0e, 0x02, 0x20 };
                byte[] endPanelText = { 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20 };
                byte[] checksum = { 0x20, 0x03, 0x09 };
                byte[] pannelColor = new byte[1];
                pannelColor[0] = Convert.ToByte(color);
                // ASCII encoding turns each character outside ASCII into '?'.
                byte[] sourceText = Encoding.ASCII.GetBytes(text);
                // Text longer than eight bytes sends nothing. For example, "OK" fills the field as
                // 'O','K' followed by six 0x20 bytes.
                if (sourceText.Length <= endPanelText.Length)
                {
                    // 5 + 3 + 8 + 1 = 17 bytes: the header at 0–4, the colour at 5, the text at
                    // 6–13 and the trailer at 14–16.
                    int counter = beginText.Length + checksum.Length + endPanelText.Length + pannelColor.Length;
                    byte[] textToDisplay = new byte[counter];
                    Array.Copy(sourceText, 0, endPanelText, 0, sourceText.Length);
                    Array.Copy(beginText, 0, textToDisplay, 0, beginText.Length);
                    Array.Copy(pannelColor, 0, textToDisplay, beginText.Length, pannelColor.Length);
                    Array.Copy(endPanelText, 0, textToDisplay, beginText.Length + pannelColor.Length, endPanelText.Length);
                    Array.Copy(checksum, 0, textToDisplay, endPanelText.Length + beginText.Length + pannelColor.Length, checksum.Length);
                    _tcpClient.Send(textToDisplay);
                }
            }
            catch (Exception ex)
            {
                if (OnErrorEvent != null)
                    OnErrorEvent(this, ex);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Adds every byte except 0x20, adds 12, and puts the two lowest bytes of the sum from
        /// BitConverter at positions 3 and 4, between fixed bytes. For example, {0x41, 0x20, 0x42}
        /// gives 65 + 66 + 12 = 143, stored as 0x8F, 0x00 on a little-endian machine. On an
        /// exception it raises OnError and returns null.
        /// </summary>
        private byte[] CalculateChecksum(byte[] byteList)
        {
            try
            {
                byte[] checksumFinal = new byte[6];
                checksumFinal[0] = 0x20;
                checksumFinal[1] = 0x03;
                checksumFinal[2] = 0x08;
                checksumFinal[5] = 0x09;

                int i;
                int sum = 0;
                for (i = 0; i < byteList.Length; i++)
                {
                    if (byteList[i] != 0x20)
                    {
                        sum += byteList[i];
                    }
                }
                sum += 12;
                byte[] resultBytes = BitConverter.GetBytes(sum);
                checksumFinal[3] = resultBytes[0];
                checksumFinal[4] = resultBytes[1];
                return checksumFinal;
            }
            catch (Exception ex)
            {
                if (OnErrorEvent != null)
                    OnErrorEvent(this, ex);
                return null;
            }
        }
        #endregion

    }
}
