/*
 * Reads a JSON settings file, opens a per-run log file, points a network object at the configured
 * server and hands it to a forwarder. The forwarder connects, then gets one forward per entry in
 * the settings. Two event handlers then echo exceptions and local connections to the console and
 * append the same text to the shared log stream. The main thread blocks reading console lines
 * until "quit" or "exit", flushing the log before it ends the process.
 */
using ConsoleG.Network.Server;
using ConsoleG.Network.SmProForword;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.SmProPub.Event;
using System.Text;

namespace SmProForword
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Read...");
            // The file is parsed as JSON whatever its extension, and its keys must match HED's
            // property names.
            HED hED = JsonConvert.DeserializeObject<HED>(
                File.ReadAllText(@"work.ini"));

            // ToFileTime gives 100-nanosecond ticks since 1601 UTC, so each run gets a fresh file
            // name; FileShare.ReadWrite lets other processes read the log while it is open.
            FileStream fileStreamout = new FileStream(hED.LogPath + "/" + DateTime.Now.ToFileTime().ToString() + ".log", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

            NewConsoleNetSr newConsoleNetSr = new NewConsoleNetSr();
            Console.WriteLine("Connent Server... [" + hED.IPAdress + "] - " + hED.Port.ToString());
            // IPAddress.Parse accepts only a numeric address literal; a host name throws
            // FormatException here.
            newConsoleNetSr.IPBlind = new IPEndPoint(
                IPAddress.Parse(hED.IPAdress), hED.Port);

            SendSmProForword sendSmProForword = new SendSmProForword(newConsoleNetSr);
            sendSmProForword.SendListSleep = hED.SendSleep;


            sendSmProForword.Connent(hED.CAIConnent, hED.Index);
            foreach (IPE ipe in hED.ForwordPort)
            {
                Console.WriteLine("Add Forword " + ipe.LocalPort.ToString() +
                    " => " + hED.IPAdress + ":" + ipe.RemotePort.ToString() +
                    " Pass " + ipe.PassbyPort.ToString() + "Free Byte " + ipe.ReTitleGet.ToString());

                // The order is address, local port, remote port, passby port, then the long
                // ReTitleGet value.
                sendSmProForword.AddSmProForword(ipe.ForwordIPAdress, ipe.LocalPort, ipe.RemotePort, ipe.PassbyPort, ipe.ReTitleGet);

                Console.WriteLine("Add Done " + ipe.LocalPort.ToString());
            }
            Console.WriteLine("=== Log Print ===");
            // The cast throws InvalidCastException if any other ObjectEvent subtype is passed; the
            // file line adds "\n", which Console.WriteLine supplies itself.
            sendSmProForword.ThreadExceptionCatch += (object sender, ObjectEvent e) =>
            {
                EventSmProForwordThreadException s = (EventSmProForwordThreadException)e;


                Console.WriteLine(DateTime.Now.ToString() + " : " +
                    s.PassbyPort.ToString() + " : Exception : " +
                    s.Exception.ToString());

                // Encoding.Default differs by runtime, so the log's byte encoding may vary between
                // machines.
                byte[] arr = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " +
                    s.PassbyPort.ToString() + " : Exception : " +
                    s.Exception.ToString() + "\n");
                fileStreamout.Write(arr, 0, arr.Length);

            };
            sendSmProForword.ThreadLoaclBindConnent += (object sender, ObjectEvent e) =>
            {
                EventSmProForwordThreadBindConnent s = (EventSmProForwordThreadBindConnent)e;


                Console.WriteLine(DateTime.Now.ToString() + " : " +
                    s.PassbyPort.ToString() + " : Local Connent " +
                    s.LocalEndPoint.ToString());

                byte[] arr = Encoding.Default.GetBytes(DateTime.Now.ToString() + " : " +
                    s.PassbyPort.ToString() + " : Local Connent " +
                    s.LocalEndPoint.ToString() + "\n");
                fileStreamout.Write(arr, 0, arr.Length);

            };

            while (true)
            {
                // ReadLine returns null once input ends, for example when stdin is redirected, and
                // that is treated as "quit" so the loop cannot spin on null.
                string read = (Console.ReadLine() ?? "quit").ToLower();
                if (read == "quit" || read == "exit")
                {
                    Console.WriteLine("Goodbye 21");
                    // The stream is never closed, so this flush keeps buffered log bytes from
                    // being lost at Environment.Exit.
                    fileStreamout.Flush();
                    Environment.Exit(0);
                }
            }



        }
    }

    class HED
    {
        public string IPAdress { get; set; }
        public int Port { get; set; }
        public string CAIConnent { get; set; }
        public string Index { get; set; }
        public string LogPath { get; set; }
        public int SendSleep { get; set; }
        /// <summary>
        /// If this key is absent it stays null, and the foreach over it throws
        /// NullReferenceException.
        /// </summary>
        public IPE[] ForwordPort { get; set; }
    }
    class IPE
    {
        public string ForwordIPAdress { get; set; }
        public int LocalPort { get; set; }
        public int RemotePort { get; set; }
        public int PassbyPort { get; set; }
        public long ReTitleGet { get; set; }
    }
}
