/*
 * Tests that TCPTraceListener accepts clients on a port and address, given either directly or as
 * "port|address" text. The tests check that it greets each client with a "220" line, copies every
 * trace line to all connected clients, and drops clients whose connection has closed. They also
 * check that after Close it reports Listening false and Clients -1. Another test checks that a
 * client still gets a whole large message while the send stalls on a client that reads nothing.
 * FreePort finds an unused loopback port by binding port 0. Reader sets a five-second receive
 * timeout so a missing line fails the test instead of hanging it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MidaDex.Logging;
using Xunit;

namespace MidaDex.Logging.Tests
{
    public class TCPTraceListenerTests
    {
        [Fact]
        public void ServesTraceOutputToEveryClient_AndDropsGoneOnes()
        {
            var port = FreePort();
            var listener = new TCPTraceListener(port + "|127.0.0.1")
            {
                Name = "tcp"
            };
            // The limit of 2 matches the two clients. ConnectionReceived releases the semaphore
            // once for each accepted connection.
            var connections = new Semaphore(0, 2);
            listener.ConnectionReceived += (s, e) => connections.Release();
            Trace.Listeners.Add(listener);
            try
            {
                Assert.True(listener.Listening);
                var first = new TcpClient("127.0.0.1", port);
                var second = new TcpClient("127.0.0.1", port);
                var readers = new[] { Reader(first), Reader(second) };
                foreach (var reader in readers)
                {
                    Assert.Matches(
                        @"^220 tcp TcpTraceListener \d{4}-\d\d-\d\dT\d\d:\d\d:\d\d$",
                        reader.ReadLine());
                    // The test waits for both accept events so that Clients counts both
                    // connections before it is checked.
                    Assert.True(connections.WaitOne(5000));
                }
                Assert.Equal(2, listener.Clients);

                // Write and WriteLine add up to one line on the wire.
                Trace.Write("one ");
                Trace.WriteLine("line");
                foreach (var reader in readers)
                {
                    Assert.Equal("one line", reader.ReadLine());
                }

                first.Close();
                // A closed client is only seen when a write to it fails. Pings are sent for up to
                // about one second (50 × 20 ms) until the count drops.
                for (var i = 0; i < 50 && listener.Clients == 2; ++i)
                {
                    Thread.Sleep(20);
                    Trace.WriteLine("ping");
                }
                Assert.Equal(1, listener.Clients);
                Assert.Equal("ping", readers[1].ReadLine());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
                listener.Close();
            }

            Assert.False(listener.Listening);
            // -1 after Close tells a closed listener apart from one that is open with no clients.
            Assert.Equal(-1, listener.Clients);
        }

        [Fact]
        public void ClientConnectingWhileSending_MissesNoMessage()
        {
            var port = FreePort();
            var listener = new TCPTraceListener(port, IPAddress.Loopback);
            var connected = new ManualResetEvent(false);
            listener.ConnectionReceived += (s, e) => connected.Set();
            try
            {
                // The first client reads nothing, so a big message stalls on it.
                var stalled = new TcpClient("127.0.0.1", port);
                Assert.True(connected.WaitOne(5000));
                var reader = Reader(new TcpClient("127.0.0.1", port));
                reader.ReadLine();
                // A 32 MiB line is far larger than socket buffers, so the write blocks on the
                // client that never reads.
                var big = new string('x', 32 * 1024 * 1024);
                var sending = new Thread(() => listener.WriteLine(big));
                sending.Start();
                Thread.Sleep(500);
                connected.Reset();
                // The third client connects while the send is stalled. Its accept may wait for the
                // send to finish, so the 500 ms wait is not asserted.
                new TcpClient("127.0.0.1", port);
                connected.WaitOne(500);
                // Draining the stalled client lets the blocked send finish.
                stalled.GetStream().CopyToAsync(Stream.Null);

                Assert.Equal(big.Length, reader.ReadLine().Length);
                sending.Join();
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void InitializeData_PortAloneBindsLoopback_AndFailuresLeaveItNotListening()
        {
            var port = FreePort();
            // Text holding only a port binds the loopback address.
            var portOnly = new TCPTraceListener(port.ToString());
            Assert.True(portOnly.Listening);
            Assert.Equal(IPAddress.Loopback, portOnly.Address);

            // Holding a port here makes binding to it fail. The constructor then leaves the
            // listener not listening instead of throwing.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                var takenPort = ((IPEndPoint)taken.LocalEndpoint).Port;
                Assert.False(new TCPTraceListener(takenPort + "|127.0.0.1").Listening);
            }
            finally
            {
                taken.Stop();
                portOnly.Close();
            }
            // A port that is not a number, or null text, also leaves the listener not listening.
            Assert.False(new TCPTraceListener("port|127.0.0.1").Listening);
            Assert.False(new TCPTraceListener((string)null).Listening);
        }

        static int FreePort()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        static StreamReader Reader(TcpClient client)
        {
            client.ReceiveTimeout = 5000;
            return new StreamReader(client.GetStream());
        }
    }
}
