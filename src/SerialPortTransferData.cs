/*
 * Relays bytes arriving on one serial port to a printer on a second serial port. Start reads both
 * port names and baud rates from GlobalStatic.Ins, opens the two ports and launches a background
 * task that polls the receiving port about once per _delaySpan milliseconds. Each pass copies the
 * sender's handshake lines onto the printer port and reads whatever is waiting. It then lets
 * ReceiveByteEvent subscribers inspect the bytes and forwards them unless a subscriber declines.
 * Callers can also write to the printer through the public WriteByte overloads, which share a lock
 * with the relay, and Stop cancels the token, waits briefly for the task, then closes both ports.
 */
using GlobalParams;
using LogHelper;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenteRa
{
    /// <summary>
    /// 串口传输数据
    /// </summary>
    public class SerialPortTransferData : ITransDataPrinter
    {
        #region 属性
        /// <summary>
        /// Milliseconds, used both as the read timeout in ReadOneCOm and as the pause between
        /// passes of ReceiveLoop, so the port is checked roughly once a second.
        /// </summary>
        private int _delaySpan = 1000;

        /// <summary>
        /// Subscribers get the bytes just read and the printer port, and set isHandled to true to
        /// let the relay forward the bytes; with several subscribers, the out value left by the
        /// last one invoked decides.
        /// </summary>
        public delegate void ReceiveByteHandle(byte[] bt,SerialPort o, out bool isHandled);
        /// <summary>
        /// 接收到数据的回调委托
        /// </summary>
        public event ReceiveByteHandle ReceiveByteEvent;
        private bool _needConfirmed = true;
        #endregion

        #region 字段
        /// <summary>
        /// Port the incoming data is read from; its CTS and DSR lines are copied onto the printer
        /// port.
        /// </summary>
        SerialPort _com;

        /// <summary>
        /// Port the printer is attached to; both the relay and the public WriteByte overloads write
        /// here.
        /// </summary>
        SerialPort _comPrint;

        private Task _taskReceive;
        private CancellationTokenSource _cts;
        #endregion
       
        #region 构造函数
        /// <summary>
        /// 串口数据传输构造函数
        /// </summary>
        public SerialPortTransferData()
        {
            // Creating a source here gives Stop something to cancel even if Start never ran; Start
            // replaces it.
            _cts = new CancellationTokenSource();
        }
        #endregion
        /// <summary>
        /// 读取串口数据
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        private byte[] ReadOneCOm(SerialPort p)
        {
            List<byte> readBytes = new List<byte>();

            // Snapshot of the bytes waiting now; bytes arriving later are left for the next pass,
            // and if the count is zero the loop never runs and an empty array is returned.
            int bytesToRead = p.BytesToRead;

            p.ReadTimeout = _delaySpan;

            int totalReadLen = 0;
            // Read may return fewer bytes than asked, so it repeats until the snapshot count is
            // reached; with 12 bytes waiting, a first Read of 8 and a second of 4 give 12 and end
            // the loop.
            while (totalReadLen < bytesToRead)
            {
                // A timeout after _delaySpan or any other read error ends the loop, and whatever
                // was collected so far is returned.
                try
                {
                    byte[] buffer = new byte[bytesToRead];

                    int len = p.Read(buffer, 0, buffer.Length);

                    if (len > 0)
                    {
                        byte[] rec = new byte[len];
                        Array.Copy(buffer, rec, len);
                        readBytes.AddRange(rec);
                    }

                    totalReadLen += len;
                }
                catch { break; }
            }

            return readBytes.ToArray();
        }
        
        #region 实现接口
        /// <summary>
        /// 启动
        /// </summary>   
        /// <returns></returns>
        public bool Start()
        {
            bool isOk = false;

            try
            {
                string strTransCom = GlobalStatic.Ins.TransPrinterIPOrCom;//接收数据的串口号
                string strCom = GlobalStatic.Ins.LPTNumber;//打印机打印数据的串口号
                int baudrate = GlobalStatic.Ins.TransBaurateOrPort;//接收数据的串口波特率
                int printBaudrate = GlobalStatic.Ins.PrinterPort;//打印机打印数据的串口波特率

                // Both port names must be non-blank; otherwise nothing is opened and Start returns
                // false.
                if (!string.IsNullOrWhiteSpace(strTransCom) && !string.IsNullOrWhiteSpace(strCom))
                {
                    // The receiving port is opened before the printer port; if either Open throws,
                    // the exception is logged and Start returns false.
                    _com = new SerialPort();
                    _com.BaudRate = baudrate;
                    _com.PortName = strTransCom;
                    _com.Open();

                    _comPrint = new SerialPort();
                    _comPrint.BaudRate = printBaudrate;
                    _comPrint.PortName = strCom;
                    _comPrint.Open();

                    // Each start takes a new token, so cancelling it before the task starts
                    // leaves the task Canceled without running.
                    _cts = new CancellationTokenSource();
                    // RunReceive reads _com, _comPrint and _cts when the task begins, so these
                    // fields are set before the task is started.
                    _taskReceive = new Task(RunReceive, _cts.Token);
                    _taskReceive.Start();
                    isOk = true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Log.Fatal($"{this.GetType().Namespace}.{this.GetType().Name}发生异常:", ex);
                isOk = false;
            }
            return isOk;
        }
        /// <summary>
        /// Returns true when the port is open or could be opened, and false after logging if
        /// opening throws.
        /// </summary>
        private bool CheckConnectOk(SerialPort p)
        {
            string comName = string.Empty;

            try
            {
                if (!p.IsOpen)
                {
                    p.Open();

                    if (!p.IsOpen)
                    {
                        comName = p.PortName;
                        int baudrate = p.BaudRate;
                        p.Dispose();

                        p = new SerialPort();
                        p.PortName = comName;
                        p.BaudRate = baudrate;
                        p.Open();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Log.Fatal($"{this.GetType().Namespace}.{this.GetType().Name}发生异常:", ex);
                return false;
            }
        }
        private void RunReceive()
        {
            ReceiveLoop(_com, _comPrint, _cts.Token);
        }
        /// <summary>
        /// The ports and token come in as arguments, so the loop keeps using the objects it started
        /// with.
        /// </summary>
        private void ReceiveLoop(SerialPort com, SerialPort comPrint, CancellationToken token)
        {
            while (true)
            {
                try
                {
                    // Cancellation is noticed only here, at the top of a pass, and the loop closes
                    // and disposes both ports itself before leaving.
                    if (token.IsCancellationRequested)
                    {
                        com.Close();
                        comPrint.Close();
                        com.Dispose();
                        comPrint.Dispose();
                        break;
                    }

                    // Each pass tries to reopen either port if it has been closed, so a dropped
                    // port is retried every _delaySpan.
                    CheckConnectOk(com);
                    CheckConnectOk(comPrint);

                    // Only the received port's CTS and DSR states are carried over, as the printer
                    // port's RTS and DTR, so the printer sees the sender's readiness through the
                    // relay.
                    if (comPrint.RtsEnable != com.CtsHolding)
                    {
                        comPrint.RtsEnable = com.CtsHolding;
                    }
                    if (comPrint.DtrEnable != com.DsrHolding)
                    {
                        comPrint.DtrEnable = com.DsrHolding;
                    }

                    byte[] bt = ReadOneCOm(com);

                    if (bt.Length > 0)
                    {
                        bool isHandled = false;
                        // With no subscriber every nonempty read is forwarded unchanged.
                        if (ReceiveByteEvent != null)
                        {
                            ReceiveByteEvent(bt, comPrint, out isHandled);
                        }
                        else
                        {
                            isHandled = true;
                        }
                        if (isHandled)//如果返回true或未订阅事件，则将读取到的字符转发到打印机口
                        {
                            WriteByte(comPrint, bt);
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Errors in one pass are logged and the loop carries on to the next wait, so a
                    // single failing read or write does not end the relay.
                    LogHelper.Log.Fatal($"{this.GetType().Namespace}.{this.GetType().Name}发生异常:", ex);
                }

                // Cancellation ends the wait at once, so Stop sees the loop finish.
                token.WaitHandle.WaitOne(_delaySpan);
            }
        }
        /// <summary>
        /// Static, so writes from every instance, from the receive task and from callers of the
        /// public overloads, are serialized against each other.
        /// </summary>
        static object byteLock = new object();
        /// <summary>
        /// Returns true whenever Write does not throw; an exception from Write is not caught here
        /// but reaches the caller, which is the loop's catch for the relay and a false result for
        /// the public overload.
        /// </summary>
        private bool WriteByte(SerialPort p, byte[] bs)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(byteLock, ref lockTaken);//监视器加锁，保证同时操作数据不出错
                {
                    p.Write(bs, 0, bs.Length);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(byteLock);   //释放线程锁
            }

             return true;
        }
        /// <summary>
        /// 发送字节数据到端口
        /// </summary>
        /// <param name="bs"></param>
        /// <param name="isCloseStream"></param>
        /// <returns></returns>
        public bool WriteByte(byte[] bs, bool isCloseStream = true)
        {
            try
            {
                return WriteByte(_comPrint, bs);
            }
            catch (Exception ex)
            {
                LogHelper.Log.Fatal($"{this.GetType().Namespace}.{this.GetType().Name}发生异常:", ex);
                return false;
            }

        }
        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="content"></param>
        /// <param name="_encode"></param>
        /// <returns></returns>
        public bool WriteByte(string content, Encoding _encode)
        {
            // PrinterContent.GetByte turns the text into bytes first, which then go through the
            // same locked write.
            byte[] bs = PrinterContent.GetByte(content, _encode);

            return WriteByte(bs, true);
        }
        /// <summary>
        /// 停止
        /// </summary>      
        /// <returns></returns>
        public bool Stop()
        {
            bool isOk = false;

            try
            {
                if (_cts != null)
                {
                    _cts.Cancel();
                    // The task gets up to six checks 10 ms apart, about 60 ms in all, to finish;
                    // cancelling wakes the loop's wait, but a read still inside its timeout can
                    // outlast this window.
                    int loopwhile = 0;
                    while (true)
                    {
                        if (loopwhile > 5) break;

                        loopwhile++;

                        if (_taskReceive == null)
                        {
                            isOk = true;
                            break;
                        }
                        if (_taskReceive.IsCompleted)
                        {
                            isOk = true;
                            break;
                        }

                        Thread.Sleep(10);
                    }

                    // The reference is dropped whether or not the task finished, so a later Start
                    // creates a fresh task.
                    _taskReceive = null;
                }               
            }
            catch (Exception ex)
            {
                LogHelper.Log.Fatal($"{this.GetType().Namespace}.{this.GetType().Name}发生异常:", ex);
            }

            try
            {
                // Ports are closed here as well, whether or not the loop already closed them, and
                // any error while doing so is ignored.
                if (_com != null)
                {
                    _com.Close();
                    _com.Dispose();
                }

                if (_comPrint != null)
                {
                    _comPrint.Close();
                    _comPrint.Dispose();
                }
            }
            catch { }
            // True only if there was no task or it completed within the polling window.
            return isOk;
        }
        #endregion
    }
}
