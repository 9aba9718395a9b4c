/*
 * Sets up tracing to a trace.txt file beside the executable and to the console, then logs the
 * program's own version and the ddfplus library version. Parses command-line options for port,
 * protocol and Connection properties, and writes them to the static Level1.Connection settings.
 * Subscribes to connection-status, timestamp and quote events and creates a client filtered to
 * timestamps, then parks the main thread so the handlers can keep logging. Any exception during
 * setup or argument parsing is traced as an error, and Main then returns. QuoteToString and
 * SessionToString turn a quote and its sessions into multi-line text.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Level1 = ddfplus;

namespace Listener
{
    class Program
    {
        /// <summary>
        /// Printed when -? or -help is given; printing it does not stop argument processing or
        /// startup.
        /// </summary>
        const string helpString = "Usage of Listener: Listener [-port=value] [-protocol=value] [-property=name:value]" +
            "\nParameters:" +
            "\n-help or -?: displays this message describing usage of Listener program" +
            "\n-port: assigns the local port the Listener program should listen to (default is 20000)" +
            "\n-protocol: specifies the protocol to use. Valid values are 'UDP' and 'TCP' (default is TCP)" +
            "\n-property: assigns value to a Connection property" + 
            "\n" +
            "\nExamples:" +
            "\nListener -port=2000 -protocol=UDP   (use this to listen on UDP port 2000)" +
            "\nListener -protocol=UDP -property=queuethreshold:200  (use to listen UDP to default port 20000 and set queue threshold notification to 200 messages)" + 
            "\n\n";
        
        /// <summary>
        /// Kept in a static field so the client and its event subscriptions stay referenced for the
        /// life of the process; it is assigned only after Connection has been configured.
        /// </summary>
        static Level1.Client _client;

        static void Main(string[] args)
        {
            try
            {
                //configure tracing
                TextWriterTraceListener traceFile = new TextWriterTraceListener(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "trace.txt"));
                // The trace file is placed in the directory of the entry assembly, and AutoFlush
                // writes each message as soon as it is traced.
                Trace.Listeners.Add(traceFile);
                Trace.AutoFlush = true;
                TraceSwitch ts = new TraceSwitch("Trace", "");
                ts.Level = TraceLevel.Info;
                Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));

                string version = "";
                try
                {
                    // An assembly FullName is comma-separated, with a part such as "
                    // Version=a.b.c.d"; the first part containing "version" is split on '=' and
                    // the text after it is kept.
                    string[] nameParts = Assembly.GetExecutingAssembly().FullName.Split(',');
                    foreach (string s in nameParts)
                    {
                        if (s.ToLower().Contains("version") == true)
                        {
                            version = s.Split('=')[1];
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    version = "unknown";
                    Trace.TraceError("Error retrieving main assembly version.");
                }
                Trace.TraceInformation("ddfplus Listener Version {0}\n", version);

                try
                {
                    AssemblyName[] assemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
                    foreach (AssemblyName assemblyName in assemblies)
                    {
                        // If several referenced assemblies contain "ddfplus", the last one wins;
                        // if none do, version keeps the program's own version from above.
                        if (assemblyName.FullName.ToLower().Contains("ddfplus"))
                            version = assemblyName.Version.ToString();
                    }
                }
                catch (Exception ex)
                {
                    version = "unknown";
                    Trace.TraceError("Error retriving ddfplus library version: {0}", ex.Message);
                }
                Trace.TraceInformation("ddfplus Library Version {0}\n", version);

                ushort port = 20000;
                Level1.ConnectionMode mode = Level1.ConnectionMode.TCP;

                // Defaults are set before the arguments are parsed so that -property options can
                // override them; values from the command line are stored as strings, while these
                // defaults are numbers and booleans.
                Level1.Connection.Properties["statsinterval"] = 5;
                Level1.Connection.Properties["queuethreshold"] = 100;
                Level1.Connection.Properties["timestampthreshold"] = 2;
                Level1.Connection.Properties["feedprocessorenabled"] = true;
                Level1.Connection.Properties["timestampdelayenabled"] = true;
                Level1.Connection.Properties["traceenabled"] = false;

                foreach(string arg in args)
                {
                    if (arg.StartsWith("-port=",StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // ushort.TryParse limits the port to 0 through 65535; for example,
                        // -port=70000 fails, throws, and ends the program in the outer catch.
                        if (ushort.TryParse(arg.Substring("-port=".Length), out port) == false)
                            throw new Exception("Invalid port value '" + arg.Substring("-port=".Length) + "'\n");
                    }
                    else if (arg.StartsWith("-protocol=", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // The value is lower-cased, so "UDP", "Udp" and "udp" all select UDP.
                        switch(arg.Substring("-protocol=".Length).ToLower())
                        {
                            case "udp":
                                mode = Level1.ConnectionMode.UDP;
                                break;
                            case "tcp":
                                mode = Level1.ConnectionMode.TCP;
                                break;
                            default:
                                throw new Exception("Invalid protocol value '" + arg.Substring("-protocol=".Length) + "'\n");
                        }
                    }
                    else if (arg.StartsWith("-property=", StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        // The split must give exactly two parts: "queuethreshold:200" sets
                        // queuethreshold to "200", while a name with no colon, or a value that
                        // itself contains ':', is rejected.
                        string[] property = arg.Substring("-property=".Length).Split(':');
                        if (property.Length == 2)
                            Level1.Connection.Properties[property[0]] = property[1];
                        else
                            throw new Exception("Invalid property value '" + arg.Substring("-property=".Length) + "'\n");
                    }
                    else if ((arg.StartsWith("-?")) || (arg.StartsWith("-help", StringComparison.InvariantCultureIgnoreCase) == true))
                    {
                        // Help is shown, but the loop continues with the remaining arguments and
                        // the listener still starts.
                        System.Console.Write(helpString);
                    }
                    else
                    {
                        // Any unrecognised argument aborts startup before Connection is
                        // configured.
                        throw new Exception("Invalid argument '" + arg + "'\n");
                    }
                }

                // The log shows the protocol and port after every argument has been applied, so
                // the last -port or -protocol given wins.
                Trace.TraceInformation("{0} Listener set to port {1}\n", (mode == Level1.ConnectionMode.UDP)? "UDP" : "TCP",port);

                // Port, mode and the status handler are set on the static Connection before the
                // client is created.
                Level1.Connection.Port = port;
                Level1.Connection.Mode = mode;
                Level1.Connection.StatusChange += new Level1.Connection.StatusChangeEventHandler(Connection_StatusChange);

                _client = new Level1.Client();
                _client.NewTimestamp += new Level1.Client.NewTimestampEventHandler(_client_NewTimestamp);
                _client.NewQuote += new Level1.Client.NewQuoteEventHandler(_client_NewQuote);
                // Restricting the client to timestamps matches the handlers: the timestamp handler
                // logs each one, and the quote handler does nothing.
                _client.Filter = Level1.Filter.TimestampsOnly;

                // Main never leaves this loop, so the process keeps running until it is stopped
                // from outside while the handlers log events.
                while (true)
                {
                    Thread.Sleep(1000);
                }
                
            }
            catch (Exception error)
            {
                // Only the exception message is traced, not its type or stack trace.
                Trace.TraceError(error.Message);
            }
        }

        static void Connection_StatusChange(object sender, Level1.Net.StatusChangeEventArgs e)
        {
            // Logs both the previous and the new status, so each transition can be read from the
            // trace.
            Trace.TraceInformation("Listener connection status changed from '{0}' to '{1}'\n", e.PreviousStatus,e.NewStatus);
        }

        #region quote feed processor
        /// <summary>
        /// Produces no output; with the timestamps-only filter, quotes are not expected here.
        /// </summary>
        static void _client_NewQuote(object sender, Level1.Client.NewQuoteEventArgs e)
        {
            
        }
        #endregion

        #region timestamp feed processor
        static void _client_NewTimestamp(object sender, Level1.Client.NewTimestampEventArgs e)
        {
            // Each timestamp is written to both the console and trace.txt.
            Trace.TraceInformation("Listener received timestamp: {0}",e.Timestamp.ToString());
        }

        #endregion
       

        #region auxiliary methods
        /// <summary>
        /// Builds one text block: the quote's own fields, then its combined session, then its
        /// previous session. Exchange, record, subrecord, element and modifier are shown as empty
        /// text when they are zero, and the Source bytes are decoded as ASCII. Any exception yields
        /// an error string instead of propagating.
        /// </summary>
        static string QuoteToString(Level1.Quote q)
        {
            string retVal = "";
            try
            {
                string nativeQuote = string.Format("Symbol={0}\nTimestamp={1}\nAsk={2}\nAskSize={3}\nBid={4}\nBidSize={5}\nChange={6}\nExchange={7}\nPermission={8}\nRecord={9}\nSubrecord={10}\nElement={11}\nModifier={12}\n-Source:{13}",
                    q.Symbol, q.Timestamp.ToString("MM/dd/yyyy HH:mm:ss"), q.FormatValue(q.Ask, Level1.NumericFormat.Default), q.AskSize.ToString(), q.FormatValue(q.Bid, Level1.NumericFormat.Default), q.FormatValue(q.BidSize, Level1.NumericFormat.Default), q.FormatValue(q.Change, Level1.NumericFormat.Default), q.Exchange != 0 ? q.Exchange.ToString() : "", q.Permission.ToString(), q.Record != 0 ? q.Record.ToString() : "", q.Subrecord != 0 ? q.Subrecord.ToString() : "", q.Element != 0 ? q.Element.ToString() : "", q.Modifier != 0 ? q.Modifier.ToString() : "", System.Text.Encoding.ASCII.GetString(q.Source));

                // Sessions are looked up by the keys "combined" and "previous"; a null session is
                // shown as "No data".
                Level1.Session combinedSession = (q!=null)? q.Sessions["combined"] : null;
                string combined = "Combined session:\n" + ((combinedSession == null)? "No data\n" : SessionToString(combinedSession,q.Unitcode));

                Level1.Session previousSession = (q!=null)? q.Sessions["previous"] : null;
                string previous = "Previous session:\n" + ((previousSession == null)? "No data\n" : SessionToString(previousSession,q.Unitcode));

                retVal = nativeQuote + combined + previous;
            }
            catch(Exception err)
            {
                retVal = "Error converting data from quote to string: " + err.Message;
            }
            return retVal;
        }

        /// <summary>
        /// Formats the price fields using the unit code passed in from the quote, so session prices
        /// match the quote's numeric format. It returns an empty string for a null session.
        /// </summary>
        static string SessionToString(Level1.Session s, char unitcode)
        {
            string retVal = "";
            try
            {
                if (s != null)
                {
                    string strSession = string.Format("Timestamp={0}\nLast={1}\nLastSize={2}\nOpen1={3}\nOpen2={4}\nHigh={5}\nLow={6}\nClose1={7}\nClose2={8}\nVolume={9}\nOpenInterest={10}\nTickTrend={11}\nTradeSession={12}\nDay={13}\n",
                     s.Timestamp.ToString("MM/dd/yyyy HH:mm:ss"), Level1.Quote.FormatValue(s.Last, Level1.NumericFormat.Default, unitcode), s.LastSize, Level1.Quote.FormatValue(s.Open1, Level1.NumericFormat.Default, unitcode), Level1.Quote.FormatValue(s.Open2, Level1.NumericFormat.Default, unitcode), Level1.Quote.FormatValue(s.High, Level1.NumericFormat.Default, unitcode), Level1.Quote.FormatValue(s.Low, Level1.NumericFormat.Default, unitcode), Level1.Quote.FormatValue(s.Close1, Level1.NumericFormat.Default, unitcode), Level1.Quote.FormatValue(s.Close2, Level1.NumericFormat.Default, unitcode), s.Volume, s.OpenInterest, s.TickTrend, s.TradeSession, s.Day.ToString());

                    retVal = strSession;
                }
            }
            catch(Exception err)
            {
                // Like QuoteToString, a failure is returned as text, so a caller always gets a
                // string.
                retVal = "Error converting data from session to string: " + err.Message;
            }
            return retVal;
        }
        #endregion

    }
}
