using System;
using System.Collections.Generic;
using System.Text;

namespace MelbeVo
{
    internal static class ReceiptPayload
    {
        /// <summary>
        /// The ESC/POS bytes of the check receipt: initialise, a few text lines naming the paper
        /// size, the printer and the port, feed, then a partial cut. The separator fills the
        /// paper's width in the printer's default font: 32 characters on K58, 48 on K80. Text goes
        /// out as ASCII, since the printer's code page is not known here.
        /// </summary>
        public static byte[] BuildUsbCheck(string model, string printerName, string port)
        {
            string line = new string('-', model == "58" ? 32 : 48);
            List<byte> bytes = new List<byte> { 0x1B, 0x40 };
            bytes.AddRange(new byte[] { 0x1B, 0x61, 0x01 });
            AddLine(bytes, "LORMELIN - IN KIEM TRA");
            bytes.AddRange(new byte[] { 0x1B, 0x61, 0x00 });
            AddLine(bytes, line);
            AddLine(bytes, "Kho giay: " + (model == "58" ? "58mm" : "80mm"));
            AddLine(bytes, "May in: " + printerName);
            AddLine(bytes, "Cong: " + port);
            AddLine(bytes, "Thoi gian: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            AddLine(bytes, line);
            bytes.AddRange(new byte[] { 0x1B, 0x64, 0x04 });
            bytes.AddRange(new byte[] { 0x1D, 0x56, 0x01 });
            return bytes.ToArray();
        }

        private static void AddLine(List<byte> bytes, string text)
        {
            bytes.AddRange(Encoding.ASCII.GetBytes(text));
            bytes.Add(0x0A);
        }
    }
}
