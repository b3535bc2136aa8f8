/*
 * Tests NetPrinterHelper against a TcpListener on a free loopback port: prints that succeed, and
 * failures with no model, a wrong model type, a printer that drops connections and one that
 * refuses them.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace RenteRa.Tests
{
    public class NetPrinterHelperTests
    {
        [Fact]
        public void PrintsTextAndBytesToTheNetworkPrinter()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                IPrinterHelper printer = new NetPrinterHelper();
                printer.Model = new M_NetPrinter { IP = "127.0.0.1", RemotePort = port };

                // The text holds a backslash followed by n while the expected bytes hold a
                // newline, so Print must turn that escape into a newline.
                Assert.True(printer.Print("第一行\\n", Encoding.UTF8));
                Assert.True(printer.Print("second\\n", Encoding.UTF8));
                Assert.True(printer.Print(new byte[] { 0x1B, 0x40 }));
                Assert.True(printer.Close());

                // The connection is accepted only after Close, and CopyTo reads until the printer
                // side ends it; all three prints must arrive on this single connection.
                using (TcpClient client = listener.AcceptTcpClient())
                using (MemoryStream received = new MemoryStream())
                {
                    client.GetStream().CopyTo(received);
                    Assert.Equal(Encoding.UTF8.GetBytes("第一行\nsecond\n\x1B@"), received.ToArray());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void RejectsMissingOrWrongModelAndUnreachablePrinter()
        {
            IPrinterHelper printer = new NetPrinterHelper();
            // Open fails while no Model is set.
            Assert.False(printer.Open());
            // A Model that is not an M_NetPrinter is rejected with an exception.
            Assert.ThrowsAny<Exception>(() => printer.Model = "127.0.0.1");

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            printer.Model = new M_NetPrinter { IP = "127.0.0.1", RemotePort = port };

            // A printer that drops every connection unread fails the send and its retry.
            Task.Run(() =>
            {
                // AcceptSocket throws once the listener is stopped, which ends the loop quietly.
                try
                {
                    while (true)
                    {
                        listener.AcceptSocket().Close();
                    }
                }
                catch (Exception)
                {
                }
            });
            // 16 << 20 is 16,777,216 bytes, far more than the socket buffers hold, so the send
            // cannot finish before the peer closes.
            Assert.False(printer.Print(new byte[16 << 20]));

            listener.Stop();
            // With the listener stopped the connection is refused and Print returns false.
            Assert.False(printer.Print(new byte[] { 0x1B, 0x40 }));
            Assert.True(printer.Close());
        }
    }
}
