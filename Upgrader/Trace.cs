/*
 * Appends timestamped lines to a per-day file under the Log folder beside the executable, XORing
 * every byte before writing so the file is not plain UTF-8 text.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Elmefen.Steward.Windows.Upgrader
{
    class Trace
    {
        /// <summary>
        /// Log的目录
        /// </summary>
        public static String Folder = String.Format("{0}\\Log\\", Application.StartupPath);

        /// <summary>
        /// Log的文件名
        /// </summary>
        public static String Filename = String.Format("{0}\\Log\\{1:yyyy-MM-dd}.log", Application.StartupPath, DateTime.Now);

        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        public static void WriteLine(String format, params object[] args)
        {
            var builder = new StringBuilder();

            builder.AppendFormat("{0:yyyy-MM-dd HH:mm:ss} : ", DateTime.Now);
            // A format that does not match args throws here, outside the try block.
            builder.AppendFormat(format, args);
            builder.AppendLine();

            var bytes = Encoding.UTF8.GetBytes(builder.ToString());

            for (var i = 0; i < bytes.Length; i++)
            {
                // XORing the read bytes with the same value again restores the UTF-8 text.
                bytes[i] ^= 0x18;
            }

            // Any failure opening or writing, such as a missing Log directory, is swallowed so
            // logging never throws.
            try
            {
                using (var stream = new FileStream(Filename, FileMode.Append))
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
