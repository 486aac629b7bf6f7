// A stand-in for a Gemalto smart card with the GEMSAFE applet, not a real card: it holds the user
// and admin PINs with a try counter each, an 8-byte serial number and a 238-byte PIN file, and
// answers the APDUs that GemaltoAPDU sends, which reach it through pcscd and vpcd's virtual reader.

using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VirtualCardStandIn
{
    #region VirtualCard class

    public class VirtualCard : IDisposable
    {
        // P2 of VERIFY and CHANGE REFERENCE DATA, used as the index of the PINs and their counters
        private const int USER = 0x01;
        private const int ADMIN = 0x02;
        private const int MaxTries = 3;

        private static readonly byte[] GemsafeAid = [0xA0, 0x00, 0x00, 0x00, 0x18, 0x0A, 0x00, 0x00, 0x01, 0x63, 0x42, 0x00];
        private static readonly byte[] PinFilePath = [0x16, 0x00, 0x00, 0x02];
        private static readonly byte[] Atr = [0x3B, 0x80, 0x80, 0x01, 0x01];

        private readonly byte[][] pins = new byte[3][];
        private readonly int[] tries = [0, MaxTries, MaxTries];
        private readonly byte[] cplcData = new byte[42];
        private readonly byte[] pinFile = new byte[238];
        private TcpClient client;

        public VirtualCard(string userPin, string adminPin, byte[] serialNumber)
        {
            pins[USER] = PinBytes(userPin);
            pins[ADMIN] = PinBytes(adminPin);
            serialNumber.CopyTo(cplcData, 10);
        }

        #region vpcd connection

        /// <summary>
        /// Connects to vpcd, which puts the card in its reader; waits up to 30 seconds for vpcd to
        /// listen.
        /// </summary>
        public void Connect(string host, int port)
        {
            for (int attempt = 1; client == null; attempt++)
            {
                try
                {
                    client = new TcpClient(host, port);
                }
                catch (SocketException) when (attempt < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Answers vpcd until it closes the connection or the card is disposed. Each message is a
        /// 2-byte big-endian length and then its bytes: one byte is a control (4 asks for the ATR,
        /// the others need no answer), more bytes are a command APDU.
        /// </summary>
        public void Serve()
        {
            NetworkStream stream = client.GetStream();
            byte[] length = new byte[2];

            try
            {
                while (true)
                {
                    stream.ReadExactly(length);

                    byte[] message = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                    stream.ReadExactly(message);

                    byte[] reply = message.Length > 1 ? Answer(message) : (message[0] == 4 ? Atr : null);

                    if (reply != null)
                    {
                        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)reply.Length);
                        stream.Write([.. length, .. reply]);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // vpcd closed the connection: the card is out of the reader
            }
        }

        /// <summary>
        /// Takes the card out of the reader.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
        }

        #endregion


        #region APDU answers

        /// <summary>
        /// Answers one command APDU with the response data, then SW1 SW2.
        /// </summary>
        private byte[] Answer(byte[] apdu)
        {
            int lc = apdu.Length > 5 ? apdu[4] : 0;
            byte[] data = apdu.Skip(5).Take(lc).ToArray();
            int le = apdu.Length == 5 ? apdu[4] : (apdu.Length > 5 + lc ? apdu[5 + lc] : 0);

            return (apdu[0], apdu[1], apdu[2], apdu[3]) switch
            {
                (0x00, 0xA4, 0x04, 0x00) => data.SequenceEqual(GemsafeAid) ? [0x90, 0x00] : [0x6A, 0x82],
                (0x00, 0xA4, 0x02, 0x00) => [0x90, 0x00],
                (0x00, 0xA4, 0x08, 0x0C) => data.SequenceEqual(PinFilePath) ? [0x90, 0x00] : [0x6A, 0x82],
                (0x00, 0xB0, 0x00, 0x00) => [.. pinFile.Take(le == 0 ? 256 : le), 0x90, 0x00],
                (0x00, 0x20, 0x00, USER or ADMIN) when data.Length == 8 => Verify(apdu[3], data),
                (0x00, 0x24, 0x00, USER or ADMIN) when data.Length == 16 => ChangeReferenceData(apdu[3], apdu[3], data),
                (0x00, 0x2C, 0x00, USER) when data.Length == 16 => ChangeReferenceData(ADMIN, USER, data),
                (0x80, 0xCA, 0x9F, 0x7F) when le == 3 + cplcData.Length => [0x9F, 0x7F, (byte)cplcData.Length, .. cplcData, 0x90, 0x00],
                (0x80, 0xCA, 0x9F, 0x7F) => [0x6C, (byte)(3 + cplcData.Length)],
                _ => [0x6D, 0x00]
            };
        }

        /// <summary>
        /// VERIFY: a right PIN resets its counter; a wrong one counts it down (63 Cx, x the tries
        /// left); at 0 the PIN is blocked (69 83).
        /// </summary>
        private byte[] Verify(int reference, byte[] pin)
        {
            if (tries[reference] == 0)
            {
                return [0x69, 0x83];
            }

            if (!pin.SequenceEqual(pins[reference]))
            {
                tries[reference]--;
                return [0x63, (byte)(0xC0 | tries[reference])];
            }

            tries[reference] = MaxTries;
            return [0x90, 0x00];
        }

        /// <summary>
        /// CHANGE REFERENCE DATA and RESET RETRY COUNTER: the first 8 bytes are verified as the PIN
        /// reference, and when right the last 8 become the PIN target, with its counter reset.
        /// </summary>
        private byte[] ChangeReferenceData(int reference, int target, byte[] data)
        {
            byte[] status = Verify(reference, data[..8]);

            if (status[0] == 0x90)
            {
                pins[target] = data[8..];
                tries[target] = MaxTries;
            }

            return status;
        }

        /// <summary>
        /// The PIN as the card compares it: ASCII, zero-padded to 8 bytes.
        /// </summary>
        private static byte[] PinBytes(string pin)
        {
            byte[] pinBytes = new byte[8];
            Encoding.ASCII.GetBytes(pin).CopyTo(pinBytes, 0);
            return pinBytes;
        }

        #endregion
    }

    #endregion
}
