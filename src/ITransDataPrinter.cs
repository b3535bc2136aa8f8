/*
 * Defines a relay that is started and stopped and writes raw bytes or encoded text to the printer.
 */
using System.Text;

namespace RenteRa
{
    /// <summary>
    /// 转发数据到打印机的接口
    /// </summary>
    public interface ITransDataPrinter
    {
        bool Start();

        bool Stop();

        bool WriteByte(byte[] bs, bool isCloseStream = true);

        bool WriteByte(string content, Encoding _encode);
    }
}
