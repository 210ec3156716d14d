// Stand-in for the Planar Motor Controller (PMC), a device: serves the XBots of a file to the PMCLIB stand-in over TCP
// on 127.0.0.1. Run as `mono PMC.exe XBOTS_FILE`; the file is read anew for every request, so editing it moves the XBots.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PMC
{
    /// <summary>
    /// Answers `GetAllXbotInfo` with one line an XBot, `XbotID XPos YPos ZPos RxPos RyPos RzPos partType`, then an empty line
    /// </summary>
    public class PMCServer
    {
        private const int Port = 1977;

        private readonly string xbotsFile;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private bool stopped;

        /// <summary>
        /// Initializes a new instance of the <see cref="PMCServer"/> class.
        /// </summary>
        public PMCServer(string xbotsFile)
        {
            this.xbotsFile = xbotsFile;
        }

        /// <summary>
        /// Starts listening
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the listener and every open connection
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                stopped = true;
                clients.ForEach(c => c.Close());
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                    {
                        clients.Add(client);
                        if (stopped)
                        {
                            client.Close();
                        }
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is InvalidOperationException)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                while (reader.ReadLine() == "GetAllXbotInfo")
                {
                    var xbots = File.ReadAllLines(xbotsFile).Where(line => line.Trim() != "");
                    writer.Write(string.Join("", xbots.Select(line => line.Trim() + "\n")) + "\n");
                }
            }
            catch (Exception)
            {
                // closed
            }
            client.Close();
        }

        /// <summary>
        /// Serves the XBots of the file named by the first argument until stopped
        /// </summary>
        public static void Main(string[] args)
        {
            new PMCServer(args[0]).Start();
            Console.WriteLine("PMC stand-in listening on 127.0.0.1 port " + Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
