/*
 * Integration tests drive the class under test against a virtual card that serves over a socket
 * and is reached through the PC/SC layer. The constructor starts the card and establishes a
 * context. It then polls until the reader shows the card, opens a transaction and builds the
 * protocol control info that every call passes along. Dispose ends that handle and waits until the
 * reader reports no card. Each test checks the returned codes and the shared retries field, which
 * the verify helpers pass by reference.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using HSSCardISO7816;
using HSWinSCard;
using VirtualCardStandIn;
using Xunit;

// every test puts its own card in the one reader of vpcd
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HSSCardISO7816.Tests
{
    /// <summary>
    /// Each test opens a fresh stand-in card through pcscd and vpcd, as the example does.
    /// </summary>
    public sealed class GemaltoAPDUTests : IDisposable
    {
        private const string UserPin = "1234";
        private const string AdminPin = "12345678";
        private const string SerialNumber = "0102030405060708";
        private const SCardFunctionReturnCodes Success = SCardFunctionReturnCodes.SCARD_S_SUCCESS;

        /// <summary>
        /// The card is built with known PINs and an eight-byte serial decoded from the hex
        /// constant, so tests can compare what it reports against these values.
        /// </summary>
        private readonly VirtualCard card = new(UserPin, AdminPin, Convert.FromHexString(SerialNumber));
        private readonly GemaltoAPDU gemalto = new();
        private readonly nint context;
        private readonly nint hndl;
        private readonly SCARD_IO_REQUEST pci;
        /// <summary>
        /// Set through ref by each verify call and read by the asserts right after it; it starts at
        /// zero in each test because xUnit makes a new instance per test.
        /// </summary>
        private int retries;

        public GemaltoAPDUTests()
        {
            card.Connect("127.0.0.1", 35963);
            // Serve runs on a pool thread and its task is not awaited, so the constructor goes on
            // while the card answers.
            Task.Run(card.Serve);

            Assert.Equal(Success, WinSCard.SCardEstablishContext(SCardScope.SCARD_SCOPE_SYSTEM, out context));

            // pcscd finds the card at its next look at the reader
            SCardFunctionReturnCodes retCode;
            uint protocol;
            // The connect runs before the counter check, so up to 101 attempts are made with 100
            // ms between them, and retCode holds the last attempt's result.
            for (int i = 0; (retCode = ConnectToReader(out hndl, out protocol)) != Success && i < 100; i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(Success, retCode);
            // The transaction keeps the card for this handle through the whole test until Dispose
            // ends it.
            Assert.Equal(Success, WinSCard.SCardBeginTransaction(hndl));
            // dwProtocol carries the protocol the connect chose, T0 or T1, and cbPciLength is the
            // size of the structure itself.
            pci = new() { dwProtocol = new CULong(protocol), cbPciLength = new CULong((uint)Marshal.SizeOf<SCARD_IO_REQUEST>()) };
        }

        public void Dispose()
        {
            WinSCard.SCardEndTransaction(hndl, SCardDisposition.SCARD_LEAVE_CARD);
            WinSCard.SCardDisconnect(hndl, SCardDisposition.SCARD_LEAVE_CARD);
            card.Dispose();

            // waits for pcscd to see the card gone, so that the next test's card is a new one
            for (int i = 0; ConnectToReader(out nint other, out _) == Success && i < 100; i++)
            {
                // Each successful probe opens another handle, which is closed before the next try
                // so no connection is left open.
                WinSCard.SCardDisconnect(other, SCardDisposition.SCARD_LEAVE_CARD);
                Thread.Sleep(100);
            }

            // Released last because the probe loop above still needs the context.
            WinSCard.SCardReleaseContext(context);
        }

        private SCardFunctionReturnCodes ConnectToReader(out nint cardHndl, out uint protocol)
        {
            // Either T0 or T1 is accepted, and the one in use comes back through protocol.
            return WinSCard.SCardConnect(context, "Virtual PCD 00 00", SCardShareMode.SCARD_SHARE_SHARED, SCardProtocol.SCARD_PROTOCOL_T0 | SCardProtocol.SCARD_PROTOCOL_T1, out cardHndl, out protocol);
        }

        private SCardFunctionReturnCodes VerifyUser(string pin)
        {
            return gemalto.VerifyUserPin(hndl, pci, pin, ref retries);
        }

        private SCardFunctionReturnCodes VerifyAdmin(string pin)
        {
            return gemalto.VerifyAdminPin(hndl, pci, pin, ref retries);
        }

        [Fact]
        public void VerifyUserPin_RightPin_SucceedsWithThreeRetries()
        {
            Assert.Equal(Success, VerifyUser(UserPin));
            Assert.Equal(3, retries);
        }

        [Fact]
        public void VerifyAdminPin_RightPin_SucceedsWithThreeRetries()
        {
            Assert.Equal(Success, VerifyAdmin(AdminPin));
            Assert.Equal(3, retries);
        }

        [Fact]
        public void ChangeUserPin_NewPinVerifiesAndOldIsRefused()
        {
            Assert.Equal(Success, gemalto.ChangeUserPin(hndl, pci, UserPin, "4321"));

            Assert.Equal(Success, VerifyUser("4321"));
            // Checking the new PIN first means the wrong-PIN result for the old one can only come
            // from the change.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_WRONG_CHV, VerifyUser(UserPin));
        }

        [Fact]
        public void ChangeAdminPin_NewPinVerifiesAndOldIsRefused()
        {
            Assert.Equal(Success, gemalto.ChangeAdminPin(hndl, pci, AdminPin, "87654321"));

            Assert.Equal(Success, VerifyAdmin("87654321"));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_WRONG_CHV, VerifyAdmin(AdminPin));
        }

        [Fact]
        public void UnblockUserPin_BlockedPinVerifiesAgainWithTheNewPin()
        {
            // Three wrong PINs use up all three tries, as the countdown test shows, so the PIN is
            // blocked before the unblock.
            for (int i = 0; i < 3; i++)
            {
                VerifyUser("0000");
            }

            Assert.Equal(Success, gemalto.UnblockUserPin(hndl, pci, AdminPin, "5555"));

            Assert.Equal(Success, VerifyUser("5555"));
            // Unblocking also brings the counter back to three.
            Assert.Equal(3, retries);
        }

        [Fact]
        public void GetSerialNumber_ReturnsTheCardsSerialAsHexDigits()
        {
            Assert.Equal(Success, gemalto.GetSerialNumber(hndl, pci, out string serialNumber));
            Assert.Equal(SerialNumber, serialNumber);
        }

        [Fact]
        public void VerifyUserPin_WrongPin_CountsTheRetriesDownThenBlocks()
        {
            // Each wrong PIN lowers the reported count by one: 3 becomes 2, then 1, then 0.
            foreach (int left in new[] { 2, 1, 0 })
            {
                Assert.Equal(SCardFunctionReturnCodes.SCARD_W_WRONG_CHV, VerifyUser("0000"));
                Assert.Equal(left, retries);
            }

            // At zero even the right PIN is refused as blocked, and the count stays 0.
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_CHV_BLOCKED, VerifyUser(UserPin));
            Assert.Equal(0, retries);
        }

        [Fact]
        public void Calls_WithMissingArgumentsOrTooLongUserPin_ReturnInvalidParameter()
        {
            const SCardFunctionReturnCodes invalid = SCardFunctionReturnCodes.SCARD_E_INVALID_PARAMETER;

            Assert.Equal(invalid, gemalto.VerifyUserPin(IntPtr.Zero, pci, UserPin, ref retries));
            // Nine digits, which is longer than the user PIN length the call accepts.
            Assert.Equal(invalid, VerifyUser("123456789"));
            Assert.Equal(invalid, gemalto.VerifyAdminPin(hndl, null, AdminPin, ref retries));
            // A whitespace-only new PIN is rejected like an empty one in the unblock call below.
            Assert.Equal(invalid, gemalto.ChangeUserPin(hndl, pci, UserPin, " "));
            Assert.Equal(invalid, gemalto.ChangeAdminPin(hndl, pci, null, "87654321"));
            Assert.Equal(invalid, gemalto.UnblockUserPin(hndl, pci, AdminPin, ""));
            Assert.Equal(invalid, gemalto.GetSerialNumber(IntPtr.Zero, pci, out string serialNumber));
            // The out serial is left null when the arguments are rejected.
            Assert.Null(serialNumber);
        }

        [Fact]
        public void ChangePin_WrongCurrentPin_FailsAndKeepsThePin()
        {
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_WRONG_CHV, gemalto.ChangeUserPin(hndl, pci, "0000", "4321"));
            Assert.Equal(SCardFunctionReturnCodes.SCARD_W_WRONG_CHV, gemalto.ChangeAdminPin(hndl, pci, "00000000", "87654321"));

            // Both original PINs still verify, so the failed changes left them as they were.
            Assert.Equal(Success, VerifyUser(UserPin));
            Assert.Equal(Success, VerifyAdmin(AdminPin));
        }
    }
}
