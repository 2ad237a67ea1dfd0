// Stand-in for the M-Pesa middleware server: runs MiddlewareServer until the process is stopped (Ctrl+C).
using System;
using System.Threading;

namespace MPesaMiddleware
{
    internal static class Program
    {
        /// <summary>
        /// Arguments: port, consumer key, consumer secret, passkey.
        /// </summary>
        private static void Main(string[] args)
        {
            new MiddlewareServer(int.Parse(args[0]), args[1], args[2], args[3]).Start();
            Console.WriteLine($"M-Pesa middleware stand-in listening on http://localhost:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
