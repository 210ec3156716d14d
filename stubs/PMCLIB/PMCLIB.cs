// Stand-in for Planar Motor's PMCLIB (the maker's library, not to be had): a TCP client of the PMC stand-in (stubs/PMC),
// with only the members that the plug-in calls. One connection per process, shared by both classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace PMCLIB
{
    /// <summary>
    /// A yes or no answer of the PMC
    /// </summary>
    public enum TriState
    {
        False,
        True
    }

    /// <summary>
    /// State of one XBot, in m and rad
    /// </summary>
    public struct XBotInfo
    {
        /// <summary>
        /// Id of the XBot, 1 and up, and type of the part it carries
        /// </summary>
        public int XbotID, partType;

        /// <summary>
        /// Position in m and angles in rad
        /// </summary>
        public double XPos, YPos, ZPos, RxPos, RyPos, RzPos;
    }

    /// <summary>
    /// State of every XBot
    /// </summary>
    public class AllXBotInfo
    {
        /// <summary>
        /// One entry an XBot
        /// </summary>
        public XBotInfo[] AllXbotInfoList;
    }

    /// <summary>
    /// Connects to the PMC
    /// </summary>
    public class SystemCommands
    {
        private const int Port = 1977;

        internal static TcpClient Connection;

        /// <summary>
        /// Connects to the PMC at an address; false when that fails
        /// </summary>
        public bool ConnectToSpecificPMC(string ip)
        {
            try
            {
                Connection = new TcpClient(ip, Port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// True while the connection is open and the PMC has not closed it; sends nothing
        /// </summary>
        public TriState CheckTCPConnection()
        {
            Thread.Sleep(1);    // Called in a loop by a thread that is aborted: Mono aborts a sleeping thread safely
            Socket socket = Connection?.Client;
            try
            {
                bool closed = socket == null || (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
                return closed ? TriState.False : TriState.True;
            }
            catch (ObjectDisposedException)
            {
                return TriState.False;
            }
        }

        /// <summary>
        /// Closes the connection at once
        /// </summary>
        public void DisconnectFromPMC()
        {
            Connection?.Close();
            Connection = null;
        }
    }

    /// <summary>
    /// Commands of the XBots
    /// </summary>
    public class XBotCommands
    {
        /// <summary>
        /// Asks the PMC for every XBot; an empty list, and the connection closed, when that fails
        /// </summary>
        public AllXBotInfo GetAllXbotInfo()
        {
            var list = new List<XBotInfo>();
            TcpClient connection = SystemCommands.Connection;
            try
            {
                var stream = connection.GetStream();
                new StreamWriter(stream) { AutoFlush = true }.WriteLine("GetAllXbotInfo");
                var reader = new StreamReader(stream);
                string line;
                while ((line = reader.ReadLine() ?? throw new IOException("The PMC closed the connection")) != "")
                {
                    string[] v = line.Split(' ');
                    Func<int, double> d = i => double.Parse(v[i], CultureInfo.InvariantCulture);
                    list.Add(new XBotInfo { XbotID = int.Parse(v[0]), XPos = d(1), YPos = d(2), ZPos = d(3), RxPos = d(4), RyPos = d(5), RzPos = d(6), partType = int.Parse(v[7]) });
                }
            }
            catch (Exception)
            {
                connection?.Close();
                list.Clear();
            }
            return new AllXBotInfo { AllXbotInfoList = list.ToArray() };
        }
    }
}
