using log4net.Config;
using PanelDeviceConnection;
using System;
using System.Threading;

namespace Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure();
            PanelConnection panel = new PanelConnection(args[0], int.Parse(args[1]));
            panel.OnConnect += Sender => Console.WriteLine("Connected");
            panel.OnDisconnect += (Sender, EndPoint) => Console.WriteLine("Disconnected");
            panel.OnError += (Sender, Exception) => Console.WriteLine("Error: " + Exception.Message);
            TextColor color = Enum.Parse<TextColor>(args[2]);

            panel.ConnectPanel();
            for (int i = 3; i < args.Length; i++)
            {
                panel.SendTextTodisplay(args[i], color, true);
                Thread.Sleep(1000);
            }
            panel.DiconnectPanel();
        }
    }
}
