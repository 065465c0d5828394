/*
 * Appends one line to a fixed log file; FileMode.Append creates the file if it does not exist.
 */
using System;
using System.IO;

namespace BudgetManageLib
{
    /// <summary>
    /// 调试错误文件
    /// </summary>
    public class FileWriter
    {
        public static void WriterFile(String content)
        {
            FileStream fo = new FileStream(@"E:\Log.txt", FileMode.Append);
            StreamWriter sw = new StreamWriter(fo);
            sw.WriteLine(content);
            sw.Close();
            fo.Close();
        }
    }
}
