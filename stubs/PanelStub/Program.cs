// Stand-in for the LED text panel device, which is not here: it listens on 127.0.0.1:<port>, takes
// one connection after another and prints the colour and text of each 17-byte frame that it reads.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PanelStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Panel listening on " + listener.LocalEndpoint);
            byte[] frame = new byte[17];
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Client connected: " + client.Client.RemoteEndPoint);
                    try
                    {
                        while (true)
                        {
                            client.GetStream().ReadExactly(frame);
                            string color = frame[5] == 0x11 ? "Red" : frame[5] == 0x12 ? "Green" : frame[5] == 0x13 ? "Amber" : "0x" + frame[5].ToString("X2");
                            Console.WriteLine(color + ": " + Encoding.ASCII.GetString(frame, 6, 8).TrimEnd(' '));
                        }
                    }
                    catch (IOException)
                    {
                    }
                    Console.WriteLine("Client disconnected");
                }
            }
        }
    }
}
