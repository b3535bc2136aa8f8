namespace GlobalParams
{
    /// <summary>
    /// 全局参数
    /// </summary>
    public class GlobalStatic
    {
        /// <summary>
        /// 共享的实例
        /// </summary>
        public static GlobalStatic Ins { get; } = new GlobalStatic();

        /// <summary>
        /// 接收数据的串口号
        /// </summary>
        public string TransPrinterIPOrCom { get; set; }

        /// <summary>
        /// 接收数据的串口波特率
        /// </summary>
        public int TransBaurateOrPort { get; set; }

        /// <summary>
        /// 打印机打印数据的串口号
        /// </summary>
        public string LPTNumber { get; set; }

        /// <summary>
        /// 打印机打印数据的串口波特率
        /// </summary>
        public int PrinterPort { get; set; }
    }
}
