/*
 * Sends raw print data to a network printer over one TCP socket. An M_NetPrinter must first be set
 * through Model; GetSoket uses its IP and port to connect lazily, and keeps the socket in a field
 * that Open, Print, PrintNew and Close all share. Print turns text into printer bytes through
 * PrinterContent.GetByte and sends them. If a send fails, it drops the socket, reconnects once and
 * sends again. Close disconnects and clears the field, so the next send opens a new connection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using LogHelper;

namespace RenteRa
{
    public class NetPrinterHelper : IPrinterHelper
    {
        private Socket soket { get; set; }

        private M_NetPrinter model = null;

        /// <summary>
        /// The object as given to the Model setter, returned by its getter; model holds the same
        /// object, typed.
        /// </summary>
        private object modelValue;

        public bool Open()
        {
            if (model == null)
            {
                return false;
            }
            // Connects on the first call; a connection error from GetSoket is not caught here and
            // leaves this method.
            return GetSoket().Connected;
        }

        private Socket GetSoket()
        {
            // With no model set, no socket is made and null is returned, which PrintNew reports as
            // a failed send.
            if (soket == null && model != null)
            {
                //创建负责通讯的Socket
                Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //获得要连接的远程服务器应用程序的IP地址 9000服务端端口号 
                try
                {
                    // IPAddress.Parse throws on a string that is not an IP address, and Connect
                    // throws when the printer cannot be reached; both go to the catch below.
                    s.Connect(IPAddress.Parse(model.IP), model.RemotePort);
                }
                catch
                {
                    s.Dispose();
                    throw;
                }
                // Only a connected socket is kept, so a failed connection leaves the field empty.
                soket = s;
            }
            return soket;
        }

        public List<string> GetPrinterList()
        {
            // Always returns an empty list.
            return new List<string>();
        }

        public bool Print(string data, Encoding _Encode)
        {
            byte[] _data = PrinterContent.GetByte(data, _Encode);
            return Print(_data);
        }

        public bool Print(byte[] data)
        {
            try
            {
                // When the first send fails, the old socket is closed and a new connection is
                // made, then the data is sent once more, and that send's result is returned.
                if (PrintNew(data) == false)
                {
                    if (soket != null)
                    {
                        soket.Close();
                        soket.Dispose();
                    }
                    // Clearing the field makes GetSoket build a new connection instead of
                    // returning the closed socket.
                    soket = null;
                    // If reconnecting throws, the catch below logs it and returns false.
                    soket = GetSoket();
                    return PrintNew(data);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Log.Fatal("打印机测试失败啦!请联系管理员！", ex);
                return false;
            }
        }

        public bool PrintNew(byte[] data)
        {
            try
            {
                // A null field makes GetSoket connect, and GetSoket also stores the new socket in
                // the field.
                var soket = this.soket;

                if (soket == null)
                {
                    soket = GetSoket();
                }

                if (soket == null)
                {
                    return false;
                }

                // A send error is caught below and returned as false, which makes Print reconnect
                // and retry once.
                soket.Send(data);

                return true;
            }
            catch (System.Exception ex)
            {
                Log.Fatal("打印机测试失败啦!请联系管理员！", ex);
                return false;
            }
        }

        public bool Close()
        {
            try
            {
                if (this.soket != null)
                {
                    // If any of these calls throws, the field keeps the old socket and false is
                    // returned.
                    this.soket.Disconnect(true);
                    this.soket.Close();
                    this.soket.Dispose();
                    this.soket = null;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        #region IPrinterHelper 成员

        public object Model
        {
            get
            {
                return modelValue;
            }
            set
            {
                // Any other type, null included, makes the setter throw and leaves both fields
                // unchanged.
                if (value is M_NetPrinter)
                {
                    model = (M_NetPrinter)value;
                }
                else
                {
                    throw new System.Exception("");
                }
                modelValue = value;
            }
        }

        #endregion
    }
}
