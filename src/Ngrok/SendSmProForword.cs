/*
 * Runs the client side of a TCP port-forwarding tunnel through a server. Connect opens a control
 * connection, sends a login line and starts a reader thread. AddSmProForword stores a relay
 * routine under a passby port and asks the server for a remote port. When the server writes that
 * passby port back, the reader starts Serve on a new thread. Serve connects to the server on that
 * port and to the local target, then copies bytes both ways. Connect must run first, because
 * AddSmProForword writes to its control writer.
 */
using ConsoleG.Network.Server;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.SmProPub.Event;
using System.Threading;

namespace ConsoleG.Network.SmProForword
{
    public class SendSmProForword
    {
        NewConsoleNetSr netSr;
        StreamWriter control;
        /// <summary>
        /// Maps each passby port to its relay routine. A number from the server that was never
        /// registered makes the lookup throw, which is reported and ends the reader thread.
        /// </summary>
        ConcurrentDictionary<int, ThreadStart> forwords = new();
        public int SendListSleep { get; set; }
        public event EventHandler<ObjectEvent> ThreadExceptionCatch, ThreadLoaclBindConnent;

        public SendSmProForword(NewConsoleNetSr newConsoleNetSr)
        {
            netSr = newConsoleNetSr;
        }

        public void Connent(string caiConnent, string index)
        {
            NetworkStream stream = netSr.Connent(netSr.IPBlind.Port).GetStream();
            control = new StreamWriter(stream) { AutoFlush = true };
            control.WriteLine(caiConnent + " " + index);
            StreamReader reader = new StreamReader(stream);
            new Thread(() =>
            {
                try
                {
                    // Each control line names one passby port. Every line starts a new relay
                    // thread, so a repeated number opens parallel relays.
                    for (string line; (line = reader.ReadLine()) != null;)
                        new Thread(forwords[int.Parse(line)]).Start();
                }
                catch (Exception ex)
                {
                    ThreadExceptionCatch?.Invoke(this, new EventSmProForwordThreadException { Exception = ex });
                }
                reader.Close();
            }).Start();
        }

        public void AddSmProForword(string forwordIPAdress, int localPort, int remotePort, int passbyPort, long reTitleGet)
        {
            forwords[passbyPort] = () => Serve(forwordIPAdress, localPort, passbyPort, reTitleGet);
            control.WriteLine(remotePort + " " + passbyPort);
        }

        void Serve(string forwordIPAdress, int localPort, int passbyPort, long reTitleGet)
        {
            TcpClient passby = null, local = null;
            try
            {
                passby = netSr.Connent(passbyPort);
                local = new TcpClient(forwordIPAdress, localPort);
                ThreadLoaclBindConnent?.Invoke(this, new EventSmProForwordThreadBindConnent { PassbyPort = passbyPort, LocalEndPoint = local.Client.LocalEndPoint });
                byte[] buffer = new byte[reTitleGet];
                var pairs = new[] { (passby, local), (local, passby) };
                for (bool idle = true; ; idle = true)
                {
                    foreach (var (from, to) in pairs)
                    {
                        // A zero-timeout poll checks readability without blocking. A peer that has
                        // closed also reads as readable, and its zero-byte read ends the relay.
                        if (!from.Client.Poll(0, SelectMode.SelectRead))
                            continue;
                        int count = from.GetStream().Read(buffer, 0, buffer.Length);
                        if (count == 0)
                            return;
                        to.GetStream().Write(buffer, 0, count);
                        idle = false;
                    }
                    // The loop sleeps only after a pass that moved no data in either direction.
                    if (idle)
                        Thread.Sleep(SendListSleep);
                }
            }
            catch (Exception ex)
            {
                ThreadExceptionCatch?.Invoke(this, new EventSmProForwordThreadException { PassbyPort = passbyPort, Exception = ex });
            }
            finally
            {
                passby?.Close();
                local?.Close();
            }
        }
    }

    public class EventSmProForwordThreadException : ObjectEvent
    {
        public int PassbyPort { get; set; }
        public Exception Exception { get; set; }
    }

    public class EventSmProForwordThreadBindConnent : ObjectEvent
    {
        public int PassbyPort { get; set; }
        public EndPoint LocalEndPoint { get; set; }
    }
}
