/*
 * Prints standard input line by line, either to a network printer or through a serial relay. With
 * "net IP port" it sets an M_NetPrinter model, prints the test content once, prints each input
 * line with a newline added, and closes the printer at end of input. With "serial" and four values
 * it fills GlobalStatic.Ins, where the relay takes its port names and rates, before creating and
 * starting SerialPortTransferData, then writes each line and stops at end of input. Any other
 * arguments print usage and return 1.
 */
using GlobalParams;
using System;
using System.Text;

namespace RenteRa
{
    /// <summary>
    /// 程序入口
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string line;
            if (args.Length == 3 && args[0] == "net")
            {
                IPrinterHelper printer = new NetPrinterHelper();
                printer.Model = new M_NetPrinter { IP = args[1], RemotePort = int.Parse(args[2]) };
                Print(printer, PrinterContent.GetTestPrinterContent);
                while ((line = Console.ReadLine()) != null)
                {
                    Print(printer, line + "\n");
                }
                printer.Close();
                return 0;
            }
            if (args.Length == 5 && args[0] == "serial")
            {
                GlobalStatic.Ins.TransPrinterIPOrCom = args[1];
                GlobalStatic.Ins.TransBaurateOrPort = int.Parse(args[2]);
                GlobalStatic.Ins.LPTNumber = args[3];
                GlobalStatic.Ins.PrinterPort = int.Parse(args[4]);
                ITransDataPrinter relay = new SerialPortTransferData();
                if (!relay.Start())
                {
                    Console.Error.WriteLine("relay did not start");
                    return 1;
                }
                while ((line = Console.ReadLine()) != null)
                {
                    relay.WriteByte(line + "\n", Encoding.Default);
                }
                relay.Stop();
                return 0;
            }
            Console.Error.WriteLine("usage: net <printer IP> <port> | serial <receiving port> <baud> <printer port> <baud>");
            return 1;
        }

        /// <summary>
        /// A failed print is only reported on the error stream; the input loop keeps going, so
        /// later lines are still sent.
        /// </summary>
        private static void Print(IPrinterHelper printer, string content)
        {
            if (!printer.Print(content, Encoding.Default))
            {
                Console.Error.WriteLine("print failed");
            }
        }
    }
}
