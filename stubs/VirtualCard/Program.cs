// A stand-in for a Gemalto smart card with the GEMSAFE applet, not a real card: it plugs into the
// virtual reader of vpcd and answers there until vpcd closes the connection.

using System;

namespace VirtualCardStandIn
{
    #region Program class

    internal static class Program
    {
        /// <summary>
        /// VirtualCard [USER_PIN [ADMIN_PIN [SERIAL [HOST [PORT]]]]], SERIAL as 16 hex digits.
        /// </summary>
        private static void Main(string[] args)
        {
            string userPin = args.Length > 0 ? args[0] : "1234";
            string adminPin = args.Length > 1 ? args[1] : "12345678";
            string serialNumber = args.Length > 2 ? args[2] : "0102030405060708";
            string host = args.Length > 3 ? args[3] : "127.0.0.1";
            int port = args.Length > 4 ? int.Parse(args[4]) : 35963;

            using VirtualCard card = new(userPin, adminPin, Convert.FromHexString(serialNumber));

            card.Connect(host, port);
            Console.WriteLine("Card {0} is in the reader of vpcd at {1}:{2}", serialNumber, host, port);
            card.Serve();
        }
    }

    #endregion
}
