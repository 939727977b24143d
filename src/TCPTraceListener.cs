/*
 * Trace listener that runs a TCP server and copies every trace write, as UTF-8 text, to all
 * connected sockets. Construction binds the listener and starts a background thread that accepts
 * clients, greets each with a "220" line and adds it to a shared list. Writes lock that list, send
 * to each socket and drop those whose send fails. Close stops the listener, which ends the accept
 * loop, and closes every client; Start calls Close first, so restarting replaces any earlier
 * server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MidaDex.Logging
{
    public sealed class TCPTraceListener : TraceListener
    {
        /// <summary>
        /// The listener field is nulled before Stop so that the accept loop, which tests it after
        /// each failed accept, exits.
        /// </summary>
        public override void Close()
        {
            // stop the listener socket
            if (_listener != null)
            {
                var l = _listener;
                _listener = null;
                try
                {
                    l.Stop();
                }
                catch
                { }
            }

            if (_clients != null)
            {
                // Setting the list to null first makes Send and Clients treat the listener as
                // closed while the sockets are being shut.
                var cs = _clients;
                _clients = null;
                foreach (var c in cs)
                {
                    try
                    {
                        c.Close();
                    }
                    catch
                    { }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            Close();
        }

        public override bool IsThreadSafe
        {
            get
            {
                return false;
            }
        }

        public bool Listening
        {
            get
            {
                return _listener != null;
            }
        }

        public int Port
        { get; private set; }

        public IPAddress Address
        { get; private set; }

        public event EventHandler ConnectionReceived;

        public int Clients
        {
            get
            {
                // Returns -1 once closed or never started, which tells that state apart from an
                // open server with zero connections.
                if (_clients == null)
                {
                    return -1;
                }
                return _clients.Count;
            }
        }

        public TCPTraceListener(
            int port,
            IPAddress ipAddress)
        {
            Port = port;
            Address = ipAddress;
            Start();
        }

        public TCPTraceListener(string initializeData)
        {
            try
            {
                var args = initializeData.Split('|');
                int port; IPAddress ip;
                if (args.Length >= 1 &&
                    Int32.TryParse(args[0], out port))
                {
                    Port = port;
                    if (args.Length >= 2 &&
                        IPAddress.TryParse(args[1], out ip))
                    {
                        Address = ip;
                    }
                    else
                    {
                        Address = IPAddress.Loopback;
                    }
                    Start();
                }
            }
            catch
            {
                Close();
            }
        }

        void Start()
        {
            Close();

            _clients = new List<Socket>();
            _remove = new List<Socket>();

            _listener = new TcpListener(
                Address,
                Port);
            _listener.Start();

            // A background thread does not keep the process alive at exit; it blocks in
            // AcceptSocket until a client connects.
            var accept = new Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = "TraceListener"
            };
            accept.Start();
        }

        void AcceptLoop()
        {
            while (
                _listener != null)
            {
                try
                {
                    // After Close stops the listener this throws; the exception is swallowed and
                    // the loop then sees the null field and ends.
                    var client = _listener.AcceptSocket();
                    HandleClient(
                        client);
                }
                catch
                { }
            }
        }

        void HandleClient(
            Socket newClient)
        {
            lock (_clients)
            {
                _clients.Add(
                    newClient);
            }

            // The greeting reads "220 [Name ]TcpTraceListener <time>", with the time in sortable
            // "s" format and invariant culture.
            var desc = "TcpTraceListener " + DateTime.Now.ToString(
                "s",
                Culture);
            if (Name != null &&
                Name.Length > 0)
            {
                desc = Name + " " + desc;
            }

            var hello = Encoding.GetBytes(
                "220 " + desc + NewLine);
            SendToOne(
                newClient,
                hello);

            // Raised on the accept thread, after the client has been added to the list and
            // greeted.
            if (ConnectionReceived != null)
            {
                ConnectionReceived(
                    this,
                    new EventArgs());
            }
        }

        static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        static readonly Encoding Encoding = Encoding.UTF8;
        const string NewLine = "\r\n";

        TcpListener _listener;
        List<Socket> _clients;
        List<Socket> _remove;

        static void SendToOne(
            Socket client,
            byte[] data)
        {
            client.Send(data);
        }

        void Send(
            object message,
            bool endLine)
        {
            // A closed listener has a null list, so writes after Close do nothing.
            if (message != null &&
                _clients != null)
            {
                try
                {
                    var str = message.ToString();

                    if (endLine)
                    {
                        str += NewLine;
                    }

                    // Encoded once, and the same bytes are sent to every client.
                    var bytes = Encoding.GetBytes(str);

                    lock (_clients)
                    {
                        foreach (var client in _clients)
                        {
                            try
                            {
                                SendToOne(
                                    client,
                                    bytes);
                            }
                            catch
                            {
                                // Failed clients are only collected here because the list cannot
                                // change while it is being enumerated.
                                _remove.Add(
                                    client);
                            }
                        }

                        if (_remove != null &&
                            _remove.Count > 0)
                        {
                            try
                            {
                                foreach (var client in _remove)
                                {
                                    _clients.Remove(
                                        client);
                                    client.Close();
                                }
                            }
                            finally
                            {
                                // Cleared in finally so that a Close that throws does not leave
                                // stale entries for the next send.
                                _remove.Clear();
                            }
                        }
                    }
                }
                catch
                { }
            }
        }

        /// <summary>
        /// All four overloads forward to Send, and the WriteLine forms add CRLF.
        /// </summary>
        public override void Write(
            string message)
        {
            Send(
                message,
                false);
        }

        public override void Write(
            object o)
        {
            Send(
                o,
                false);
        }

        public override void WriteLine(
            string message)
        {
            Send(
                message,
                true);
        }

        public override void WriteLine(
            object o)
        {
            Send(
                o,
                true);
        }
    }
}
