/*
 * Checks the exact bytes of the QR code and CODE128 commands built by BarCodes.
 */
using System.Linq;
using System.Text;
using CommonHelper;
using Xunit;

namespace RenteRa.Tests
{
    public class BarCodesTests
    {
        [Fact]
        public void QrCodeStoresDataWithItsLengthThenPrintsIt()
        {
            // Size 0 falls back to 6; the store block's length bytes are 6, 0, three data bytes
            // plus three.
            byte[] qr = BarCodes.GetQrCode("ABC", 0);
            byte[] store = new byte[] { 0x1D, 0x28, 0x6B, 6, 0, 0x31, 0x50, 0x30, (byte)'A', (byte)'B', (byte)'C' };
            byte[] print = new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x51, 0x30 };
            Assert.Equal(new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 0x31, 0x43, 6 }, qr.Take(8));
            Assert.Equal(store, qr.Skip(8).Take(store.Length));
            Assert.Equal(print, qr.Skip(8 + store.Length));
        }

        [Fact]
        public void BarCodeIsCode128WithLengthAndData()
        {
            byte[] bar = BarCodes.GetBarCode(Encoding.ASCII, "12345");
            // The length byte 7 covers the "{B" prefix and five digits.
            Assert.Equal(Encoding.ASCII.GetBytes("\x1Dk\x49\x07{B12345"), bar);
        }
    }
}
