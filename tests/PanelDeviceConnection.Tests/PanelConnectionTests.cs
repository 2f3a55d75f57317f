using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PanelDeviceConnection.Tests
{
    public class PanelConnectionTests
    {
        private TcpListener _panel;
        private PanelConnection _connection;

        public PanelConnectionTests()
        {
            _panel = new TcpListener(IPAddress.Loopback, 0);
            _panel.Start();
            _connection = new PanelConnection("127.0.0.1", ((IPEndPoint)_panel.LocalEndpoint).Port);
        }

        private static byte[] ReadFrame(TcpClient panelSide)
        {
            byte[] frame = new byte[17];
            panelSide.GetStream().ReadTimeout = 5000;
            panelSide.GetStream().ReadExactly(frame);
            return frame;
        }

        [Fact]
        public void ConnectsAndSendsTheFrameOfAtMostEightCharacters()
        {
            object connectSender = null;
            _connection.OnConnect += Sender => connectSender = Sender;
            _connection.ConnectPanel();
            using TcpClient panelSide = _panel.AcceptTcpClient();
            Assert.NotNull(connectSender);
            Assert.True(_connection.Connected);

            _connection.SendTextTodisplay("TOO LONG TEXT", TextColor.Green, false);
            _connection.SendTextTodisplay("HELLO", TextColor.Green, false);
            Assert.Equal(Convert.FromHexString("0F200E02201248454C4C4F202020200309"), ReadFrame(panelSide));
        }

        [Fact]
        public void SendWithTestConnectionConnectsFirstThenSends()
        {
            Assert.True(_connection.Ping());
            _connection.SendTextTodisplay("ONE", TextColor.Red, true);
            using TcpClient panelSide = _panel.AcceptTcpClient();
            Assert.True(_connection.Connected);

            _connection.SendTextTodisplay("TWO", TextColor.Red, true);
            Assert.Equal(Convert.FromHexString("0F200E02201154574F2020202020200309"), ReadFrame(panelSide));
        }

        [Fact]
        public void ReconnectsWhenThePanelClosesTheConnection()
        {
            SemaphoreSlim connects = new SemaphoreSlim(0);
            SemaphoreSlim disconnects = new SemaphoreSlim(0);
            _connection.OnConnect += Sender => connects.Release();
            _connection.OnDisconnect += (Sender, EndPoint) => disconnects.Release();
            _connection.ConnectPanel();
            _panel.AcceptTcpClient().Close();

            Assert.True(disconnects.Wait(5000));
            Assert.True(connects.Wait(5000) && connects.Wait(5000));
            Assert.True(_panel.AcceptTcpClientAsync().Wait(5000));
            Assert.True(_connection.Connected);
        }

        [Fact]
        public void DiconnectPanelClosesTheConnectionAndDoesNotReconnect()
        {
            _connection.ConnectPanel();
            using TcpClient panelSide = _panel.AcceptTcpClient();
            object disconnectSender = null;
            _connection.OnDisconnect += (Sender, EndPoint) => disconnectSender = Sender;

            _connection.DiconnectPanel();
            Assert.Same(_connection, disconnectSender);
            Assert.False(_connection.Connected);
            panelSide.GetStream().ReadTimeout = 5000;
            Assert.Equal(0, panelSide.GetStream().Read(new byte[1], 0, 1));
            Thread.Sleep(500);
            Assert.False(_panel.Pending());
        }

        [Fact]
        public void NetworkClientDisconnectRaisesNoEvent()
        {
            NetworkClient.NetworkClient client = new NetworkClient.NetworkClient("127.0.0.1", ((IPEndPoint)_panel.LocalEndpoint).Port);
            bool disconnected = false;
            client.OnDisconnect += (Sender, EndPoint) => disconnected = true;
            client.ConnectSocket();
            client.SartAsynchonousReceive();

            client.Disconnect();
            Thread.Sleep(500);
            Assert.False(disconnected);
        }

        [Fact]
        public void ReportsErrorsWhenNobodyListens()
        {
            _panel.Stop();
            int errors = 0;
            _connection.OnError += (Sender, Exception) => errors++;

            _connection.ConnectPanel();
            Assert.Equal(1, errors);
            Assert.False(_connection.Connected);
            _connection.SendTextTodisplay("HELLO", TextColor.Amber, false);
            Assert.Equal(2, errors);
        }
    }
}
