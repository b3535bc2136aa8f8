/*
 * Holds a network printer's IP string, empty by default, and its TCP port, 9000 by default.
 */
namespace RenteRa
{
    /// <summary>
    /// 网络打印机模型
    /// </summary>
    public class M_NetPrinter
    {
        public int RemotePort { get; set; }

        public string IP { get; set; }

        public M_NetPrinter()
        {
            this.IP = "";
            this.RemotePort = 9000;
        }
    }
}
