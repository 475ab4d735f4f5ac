/*
 * Sends one text request over TCP to a local port and collects the reply, with ETX marking its
 * end.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace cipeWinServiceInstaller
{
    internal static class SynchronousSocketClient
    {
        internal const char ETX = (char)3;

        /// <summary>
        /// Sends one message to 127.0.0.1:port and returns the reply up to its ETX; "" when
        /// nothing answers.
        /// </summary>
        public static string sendRequest(string message, int port)
        {
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // A reply slower than 5000 ms makes Receive throw, which the catch turns into
                    // an empty string.
                    socket.ReceiveTimeout = 5000;
                    socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
                    socket.Send(Encoding.UTF8.GetBytes(message));
                    var reply = new StringBuilder();
                    var buffer = new byte[8192];
                    int n;
                    // Reading stops once the text holds an ETX or the peer closes the connection,
                    // when Receive returns 0.
                    while (reply.ToString().IndexOf(ETX) < 0 && (n = socket.Receive(buffer)) > 0)
                        reply.Append(Encoding.UTF8.GetString(buffer, 0, n));
                    // TrimEnd drops only trailing ETX characters; any text after an ETX stays.
                    return reply.ToString().TrimEnd(ETX);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
