/*
 * Opens TCP connections to the configured server's address on whatever port the caller asks for.
 */
using System.Net;
using System.Net.Sockets;

namespace ConsoleG.Network.Server
{
    public class NewConsoleNetSr
    {
        public IPEndPoint IPBlind { get; set; }

        public TcpClient Connent(int port)
        {
            return new TcpClient(IPBlind.Address.ToString(), port);
        }
    }
}
