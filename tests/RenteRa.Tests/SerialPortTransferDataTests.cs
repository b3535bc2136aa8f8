/*
 * Tests SerialPortTransferData on pairs of linked pseudo-terminals made by socat. The relay opens
 * the A end of a receiving pair and of a printer pair; the test writes as the sender to the
 * receiving B end and reads what reaches the printer at the printer B end. Port settings go
 * through GlobalStatic.Ins, which every test in the process shares. This process's open
 * descriptors, found through /proc/self/fd, show whether Stop released both ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GlobalParams;
using Xunit;

namespace RenteRa.Tests
{
    /// <summary>
    /// Runs under LD_PRELOAD of stubs/ptymodem.c (see test.sh), on socat pseudo-terminal pairs.
    /// </summary>
    public class SerialPortTransferDataTests
    {
        private sealed class PtyPair : IDisposable
        {
            /// <summary>
            /// Each end is a symlink with a unique name in the temp directory, created by socat.
            /// </summary>
            public readonly string A = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            public readonly string B = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            private readonly Process socat;

            public PtyPair()
            {
                // raw and echo=0 pass bytes unchanged and without echo; link= makes socat create
                // the symlink to each pty.
                socat = Process.Start("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}");
                // Waits up to 5000 ms for socat to create both links before a test opens them.
                SpinWait.SpinUntil(() => File.Exists(A) && File.Exists(B), 5000);
            }

            public void Dispose()
            {
                // socat is ended and waited for before its link files are deleted.
                socat.Kill();
                socat.WaitForExit();
                File.Delete(A);
                File.Delete(B);
            }
        }

        /// <summary>
        /// Sets both A ends at 9600 baud and creates the relay without starting it, so a test can
        /// subscribe to ReceiveByteEvent first.
        /// </summary>
        private static SerialPortTransferData Start(PtyPair receiving, PtyPair printer)
        {
            GlobalStatic.Ins.TransPrinterIPOrCom = receiving.A;
            GlobalStatic.Ins.TransBaurateOrPort = 9600;
            GlobalStatic.Ins.LPTNumber = printer.A;
            GlobalStatic.Ins.PrinterPort = 9600;
            return new SerialPortTransferData();
        }

        /// <summary>
        /// ReadExactly blocks until count bytes arrive, so it runs on a task and the test waits at
        /// most 5000 ms for it.
        /// </summary>
        private static string Read(FileStream stream, int count)
        {
            Task<byte[]> read = Task.Run(() =>
            {
                byte[] buffer = new byte[count];
                stream.ReadExactly(buffer);
                return buffer;
            });
            Assert.True(read.Wait(5000), "nothing arrived at the printer end");
            return Encoding.UTF8.GetString(read.Result);
        }

        private static IEnumerable<string> DescriptorsHere(string port)
        {
            // Follows the symlink chain to the pty device, then returns the descriptors here that
            // point at it; the relay runs in this process, so its open ports show up.
            string device = new FileInfo(port).ResolveLinkTarget(true).FullName;
            return Directory.GetFiles("/proc/self/fd").Where(fd => new FileInfo(fd).LinkTarget == device);
        }

        private static bool IsOpenHere(string port)
        {
            return DescriptorsHere(port).Any();
        }

        [Fact]
        public void RelaysSenderAndWritesToPrinterThenClosesOnStop()
        {
            using (PtyPair receiving = new PtyPair())
            using (PtyPair printer = new PtyPair())
            {
                ITransDataPrinter relay = Start(receiving, printer);
                Assert.True(relay.Start());
                using (FileStream printerEnd = new FileStream(printer.B, FileMode.Open, FileAccess.Read))
                {
                    // Bytes written at the receiving B end come out at A, where the relay reads
                    // them and writes them to the printer A end, readable at printer B.
                    File.AppendAllText(receiving.B, "from sender\n");
                    // 12 is the byte length of "from sender\n".
                    Assert.Equal("from sender\n", Read(printerEnd, 12));

                    // As with Print, the backslash-n escape must reach the printer as a newline.
                    Assert.True(relay.WriteByte("typed\\n", Encoding.UTF8));
                    Assert.Equal("typed\n", Read(printerEnd, 6));

                    Assert.True(relay.Stop());
                    // Polls up to 3000 ms until neither A end is held open by this process.
                    Assert.True(SpinWait.SpinUntil(() => !IsOpenHere(receiving.A) && !IsOpenHere(printer.A), 3000));

                    // Starting again after Stop must reopen both ports and relay new input.
                    Assert.True(relay.Start());
                    File.AppendAllText(receiving.B, "again\n");
                    Assert.Equal("again\n", Read(printerEnd, 6));
                    Assert.True(relay.Stop());
                }
            }
        }

        /// <summary>
        /// Matches ioctl's descriptor, request and int pointer; ref passes the address of the bits.
        /// </summary>
        private delegate int Ioctl(int fd, ulong request, ref int bits);

        /// <summary>
        /// Sets CTS (TIOCMBIS) on this process's descriptor of the port, through the preloaded stand-in.
        /// </summary>
        private static void RaiseCts(string port)
        {
            // The first descriptor here on the port is the one the relay holds open.
            string fd = DescriptorsHere(port).First();
            // The library named by LD_PRELOAD is loaded and its ioctl export called directly.
            IntPtr stub = NativeLibrary.Load(Environment.GetEnvironmentVariable("LD_PRELOAD"));
            Ioctl ioctl = Marshal.GetDelegateForFunctionPointer<Ioctl>(NativeLibrary.GetExport(stub, "ioctl"));
            int cts = 0x020;
            // The descriptor number is the file name under /proc/self/fd; 0 is the success result.
            Assert.Equal(0, ioctl(int.Parse(Path.GetFileName(fd)), 0x5416, ref cts));
        }

        [Fact]
        public void SubscriberThatLeavesIsHandledFalseDropsTheBlock()
        {
            using (PtyPair receiving = new PtyPair())
            using (PtyPair printer = new PtyPair())
            {
                SerialPortTransferData relay = Start(receiving, printer);
                ManualResetEventSlim received = new ManualResetEventSlim();
                SerialPort printerPort = null;
                // The handler gets the block, the printer SerialPort and an out flag; isHandled
                // false is set, and the SerialPort is kept to check its RTS.
                relay.ReceiveByteEvent += (byte[] bt, SerialPort o, out bool isHandled) =>
                {
                    isHandled = false;
                    printerPort = o;
                    received.Set();
                };
                Assert.True(relay.Start());
                using (FileStream printerEnd = new FileStream(printer.B, FileMode.Open, FileAccess.Read))
                {
                    // CTS is raised before any data is sent, so it is already set when the block
                    // arrives.
                    RaiseCts(receiving.A);
                    File.AppendAllText(receiving.B, "dropped\n");
                    Assert.True(received.Wait(5000));
                    // The sender's CTS at the receiving port is carried over as the printer port's RTS.
                    Assert.True(SpinWait.SpinUntil(() => printerPort.RtsEnable, 3000));

                    // Had the dropped block been forwarded, its bytes would come first and this
                    // five-byte read would not equal "kept\n".
                    relay.WriteByte("kept\\n", Encoding.UTF8);
                    Assert.Equal("kept\n", Read(printerEnd, 5));
                    relay.Stop();
                }
            }
        }

        [Fact]
        public void StartWithoutPortNameFails()
        {
            // Empty port names in the shared settings make Start return false instead of throwing.
            GlobalStatic.Ins.TransPrinterIPOrCom = "";
            GlobalStatic.Ins.LPTNumber = "";
            Assert.False(new SerialPortTransferData().Start());
        }
    }
}
