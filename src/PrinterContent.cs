/*
 * Turns a text template into the byte stream sent to a printer, cutting out a QR code payload and
 * a barcode payload that sit between the first and last copies of their marker strings. The marker
 * strings are loaded from a resource table. The marker positions split the text into leading,
 * middle and trailing text plus the two payloads. Text parts are unescaped with Regex.Unescape, so
 * escapes such as \n in the template become real characters, and are then encoded. Payloads go to
 * BarCodes, which builds their command bytes. GetTestPrinterContent supplies a sample template
 * written with such escaped newlines.
 */
using CommonHelper;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace RenteRa
{
    /// <summary>
    /// 自定义打印机内容
    /// </summary>
    public class PrinterContent
    {
        /// <summary>
        /// 获取转义字符  
        /// </summary>
        /// <param name="_content">打印内容</param>
        /// <param name="_Encode">编码</param>
        /// <returns></returns>
        public static byte[] GetByte(string _content, System.Text.Encoding _Encode)
        {
            // Round-trips the text by encoding it with Encoding.Default and decoding it with
            // _Encode; characters change only where the two encodings differ.
            _content = _Encode.GetString(System.Text.Encoding.Default.GetBytes(_content));

            // The first and last positions of the same marker bound the payload, so a payload is
            // written between two copies of its marker.
            int QrCodeStart = _content.IndexOf(ResourceLoader.ResourceTable.UN9jOL69o6(646));
            int QrCodeEnd = _content.LastIndexOf(ResourceLoader.ResourceTable.UN9jOL69o6(646));
            int barCodeStart = _content.IndexOf(ResourceLoader.ResourceTable.UN9jOL69o6(680));
            int barCodeEnd = _content.LastIndexOf(ResourceLoader.ResourceTable.UN9jOL69o6(680));
            string _showContent = string.Empty;   //显示内容
            string QRData = string.Empty;
            string BarData = string.Empty;
            string _endContent = string.Empty;
            string _midContent = string.Empty;
            List<byte> data = new List<byte>();

            if (QrCodeStart >= 0)     //二维码
            {
                _showContent = _content.Substring(0, QrCodeStart);
                // The QR marker is taken to be 15 characters long. With markers at 10 and 40, the
                // payload starts at 25 and runs 40 - 10 - 15 = 15 characters, ending where the
                // second marker begins.
                QRData = _content.Substring(QrCodeStart + 15, QrCodeEnd - QrCodeStart - 15);
                // When the barcode marker lies before the end of the QR section, the Math.Max
                // below gives the middle text a length of zero rather than a negative length.
                if (barCodeStart >= 0)     //条形码
                {
                    // The barcode marker is taken to be 16 characters long. Text between the QR
                    // code and a barcode after it is kept; text after the last barcode marker
                    // becomes the trailing text.
                    _midContent = _content.Substring(QrCodeEnd + 15, Math.Max(0, barCodeStart - QrCodeEnd - 15));
                    BarData = _content.Substring(barCodeStart + 16, barCodeEnd - barCodeStart - 16);
                    _endContent = _content.Substring(barCodeEnd + 16);
                }
                else
                {
                    BarData = null;
                    // Without a barcode, everything after the closing QR marker becomes trailing
                    // text.
                    _endContent = _content.Substring(QrCodeEnd + 15);
                }
            }
            else
            {
                // Null payloads and text parts are skipped by the IsNullOrWhiteSpace checks below.
                QRData = null;
                if (barCodeStart >= 0)     //条形码
                {
                    _showContent = _content.Substring(0, barCodeStart);
                    // With barcode markers at 50 and 80, the payload starts at 66 and runs 80 - 50
                    // - 16 = 14 characters, and the trailing text starts at 96.
                    BarData = _content.Substring(barCodeStart + 16, barCodeEnd - barCodeStart - 16);
                    _endContent = _content.Substring(barCodeEnd + 16);
                }
                else
                {
                    // Without any markers, the whole text is printed as plain text.
                    _showContent = _content;
                    BarData = null;
                    _endContent = null;
                }
            }

            #region 所有的内容
            if (!string.IsNullOrWhiteSpace(_showContent))
            {
                // Regex.Unescape turns template escapes into real characters before encoding; it
                // throws an ArgumentException on an escape it does not recognize.
                data.AddRange(_Encode.GetBytes(System.Text.RegularExpressions.Regex.Unescape(_showContent)));
            }

            #region 二维码
            // The output order is always leading text, QR code, text between, barcode, then
            // trailing text. Blank parts are skipped.
            if (!string.IsNullOrWhiteSpace(QRData))
            {
                // QR bytes come from BarCodes.GetQrCode and are added as they are, without
                // unescaping.
                data.AddRange(BarCodes.GetQrCode(QRData, 0));
            }
            #endregion

            if (!string.IsNullOrWhiteSpace(_midContent))
            {
                data.AddRange(_Encode.GetBytes(System.Text.RegularExpressions.Regex.Unescape(_midContent)));
            }

            #region 条形码
            if (!string.IsNullOrWhiteSpace(BarData))
            {
                data.AddRange(BarCodes.GetBarCode(_Encode, BarData));
            }
            #endregion

            if (!string.IsNullOrWhiteSpace(_endContent))
            {
                data.AddRange(_Encode.GetBytes(System.Text.RegularExpressions.Regex.Unescape(_endContent)));
            }
            #endregion

            // If every part is blank, the result is an empty array.
            return data.ToArray();
        }

        public static string GetTestPrinterContent
        {
            get
            {

                // The doubled backslashes leave a literal backslash and n in the string, which
                // Regex.Unescape in GetByte turns into a newline.
                return "--------------------------------\\n" +
                    "Printer test page\\n" +
                    "If you can read this, the printer works.\\n" +
                    "--------------------------------\\n\\n";
            }
        }
    }
}
