/*
 * Builds ESC/POS command bytes for printing a QR code or a CODE128 barcode, returning each as one
 * array to send to the printer.
 */
using System.Collections.Generic;
using System.Text;

namespace CommonHelper
{
    /// <summary>
    /// 二维码和条形码的ESC/POS指令
    /// </summary>
    public static class BarCodes
    {
        /// <summary>
        /// 二维码：GS ( k 设置模块大小，存储数据，再打印
        /// </summary>
        /// <param name="data">二维码内容</param>
        /// <param name="size">模块大小(1-16)，其它值取6</param>
        /// <returns></returns>
        public static byte[] GetQrCode(string data, int size)
        {
            // Any size outside 1 to 16 becomes 6, so size 0 gives module size 6.
            if (size < 1 || size > 16)
            {
                size = 6;
            }
            byte[] bs = Encoding.Default.GetBytes(data);
            // The two length bytes (low, high) count the data plus the three bytes 0x31, 0x50,
            // 0x30 after them, so "ABC" gives 6, 0.
            int len = bs.Length + 3;
            List<byte> cmd = new List<byte>();
            cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)size });
            // Storing the data must come after the module size and before the print block, which
            // prints what was stored.
            cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, (byte)(len % 256), (byte)(len / 256), 0x31, 0x50, 0x30 });
            cmd.AddRange(bs);
            cmd.AddRange(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 });
            return cmd.ToArray();
        }

        /// <summary>
        /// 条形码：GS k CODE128，字符集B
        /// </summary>
        /// <param name="_Encode">编码</param>
        /// <param name="data">条形码内容</param>
        /// <returns></returns>
        public static byte[] GetBarCode(Encoding _Encode, string data)
        {
            // The "{B" prefix picks code set B and counts in the length byte, so "12345" gives
            // length 7.
            byte[] bs = _Encode.GetBytes("{B" + data);
            List<byte> cmd = new List<byte> { 0x1D, 0x6B, 0x49, (byte)bs.Length };
            cmd.AddRange(bs);
            return cmd.ToArray();
        }
    }
}
