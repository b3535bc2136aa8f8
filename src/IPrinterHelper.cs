/*
 * Defines a printer connection whose target is set through Model and which prints text encoded
 * with a given Encoding or raw bytes.
 */
using System.Collections.Generic;
using System.Text;

namespace RenteRa
{
    /// <summary>
    /// 打印机帮助接口
    /// </summary>
    public interface IPrinterHelper
    {
        /// <summary>
        /// 打印机模型
        /// </summary>
        object Model { get; set; }

        bool Open();

        bool Close();

        List<string> GetPrinterList();

        bool Print(string data, Encoding _Encode);

        bool Print(byte[] data);
    }
}
