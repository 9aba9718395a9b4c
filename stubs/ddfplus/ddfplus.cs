// Stand-in for the ddfplus library (the maker's ddfplus assembly, not to be had here).
// It holds only what the Listener calls: it listens on a local TCP or UDP port for a ddfplus feed
// and raises each timestamp message (SOH '#' yyyyMMddHHmmss ETX) to its Clients; other messages are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ddfplus
{
    /// <summary>
    /// Creating the first Client starts the feed listener on a background thread, using whatever
    /// Port and Mode hold at that moment; later Clients are only added to the shared list that each
    /// parsed timestamp is handed to. In TCP mode one feed connection is read at a time, and
    /// StatusChange reports Listening, then Connected while a feed is read, then Listening again
    /// once it ends. Parse keeps an unfinished message in a static field, so a message split across
    /// reads or datagrams is completed by the next one. Nothing here raises NewQuote, and Quote and
    /// Session only hold values, apart from FormatValue.
    /// </summary>
    public enum ConnectionMode { TCP, UDP }

    public enum Filter { TimestampsOnly }

    public enum NumericFormat { Default }

    public static class Connection
    {
        public delegate void StatusChangeEventHandler(object sender, Net.StatusChangeEventArgs e);
        public static event StatusChangeEventHandler StatusChange;

        public static Dictionary<string, object> Properties = new Dictionary<string, object>();
        public static ushort Port;
        public static ConnectionMode Mode;

        static List<Client> _clients = new List<Client>();
        static Net.ConnectionStatus _status = Net.ConnectionStatus.Disconnected;
        static StringBuilder _message;

        #region listening
        internal static void Add(Client client)
        {
            _clients.Add(client);
            if (_clients.Count > 1)
                return;

            ThreadStart listen;
            if (Mode == ConnectionMode.UDP)
            {
                UdpClient udp = new UdpClient(Port);
                listen = () =>
                {
                    IPEndPoint sender = null;
                    while (true)
                    {
                        byte[] datagram = udp.Receive(ref sender);
                        Parse(datagram, datagram.Length);
                    }
                };
            }
            else
            {
                TcpListener tcp = new TcpListener(IPAddress.Any, Port);
                tcp.Start();
                listen = () =>
                {
                    while (true)
                    {
                        using (TcpClient feed = tcp.AcceptTcpClient())
                        {
                            SetStatus(Net.ConnectionStatus.Connected);
                            ReadFeed(feed.GetStream());
                        }
                        SetStatus(Net.ConnectionStatus.Listening);
                    }
                };
            }
            SetStatus(Net.ConnectionStatus.Listening);
            new Thread(listen) { IsBackground = true }.Start();
        }

        static void ReadFeed(Stream feed)
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = feed.Read(buffer, 0, buffer.Length)) > 0)
                    Parse(buffer, count);
            }
            catch (IOException)
            {
                // the feed dropped its connection: wait for the next one
            }
        }

        static void SetStatus(Net.ConnectionStatus status)
        {
            Net.ConnectionStatus previous = _status;
            _status = status;
            if (StatusChange != null)
                StatusChange(null, new Net.StatusChangeEventArgs(previous, status));
        }
        #endregion

        #region feed parsing
        // Messages start with SOH (0x01) and end with ETX (0x03); one cut across two reads is kept until its ETX.
        static void Parse(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                if (data[i] == 0x01)
                    _message = new StringBuilder();
                else if (_message == null)
                    continue;
                else if (data[i] == 0x03)
                {
                    OnMessage(_message.ToString());
                    _message = null;
                }
                else
                    _message.Append((char)data[i]);
            }
        }

        static void OnMessage(string message)
        {
            DateTime timestamp;
            if (message.StartsWith("#") == true && DateTime.TryParseExact(message.Substring(1), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp) == true)
            {
                foreach (Client client in _clients)
                    client.OnNewTimestamp(timestamp);
            }
        }
        #endregion
    }

    public class Client
    {
        public delegate void NewTimestampEventHandler(object sender, NewTimestampEventArgs e);
        public delegate void NewQuoteEventHandler(object sender, NewQuoteEventArgs e);
        public event NewTimestampEventHandler NewTimestamp;
#pragma warning disable 0067 // quotes are not parsed: the Listener's only filter is TimestampsOnly
        public event NewQuoteEventHandler NewQuote;
#pragma warning restore 0067
        public Filter Filter;

        public class NewTimestampEventArgs : EventArgs
        {
            public DateTime Timestamp;
        }

        public class NewQuoteEventArgs : EventArgs
        {
        }

        public Client()
        {
            Connection.Add(this);
        }

        internal void OnNewTimestamp(DateTime timestamp)
        {
            if (NewTimestamp != null)
                NewTimestamp(this, new NewTimestampEventArgs { Timestamp = timestamp });
        }
    }

    public class Session
    {
        public DateTime Timestamp;
        public double Last, Open1, Open2, High, Low, Close1, Close2;
        public int LastSize, Volume, OpenInterest;
        public char TickTrend, TradeSession, Day;
    }

    public class Quote
    {
        public string Symbol;
        public DateTime Timestamp;
        public double Ask, Bid, Change;
        public int AskSize, BidSize, Permission;
        public char Exchange, Record, Subrecord, Element, Modifier, Unitcode;
        public byte[] Source;
        public Dictionary<string, Session> Sessions = new Dictionary<string, Session>();

        public string FormatValue(double value, NumericFormat format)
        {
            return FormatValue(value, format, Unitcode);
        }

        // Unit code '8' is whole numbers; '9', 'A', 'B'... are one, two, three... decimals.
        public static string FormatValue(double value, NumericFormat format, char unitcode)
        {
            int decimals = (unitcode >= 'A') ? unitcode - 'A' + 2 : Math.Max(unitcode - '8', 0);
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }
    }
}

namespace ddfplus.Net
{
    public enum ConnectionStatus { Disconnected, Listening, Connected }

    public class StatusChangeEventArgs : EventArgs
    {
        public ConnectionStatus PreviousStatus;
        public ConnectionStatus NewStatus;

        public StatusChangeEventArgs(ConnectionStatus previousStatus, ConnectionStatus newStatus)
        {
            PreviousStatus = previousStatus;
            NewStatus = newStatus;
        }
    }
}
