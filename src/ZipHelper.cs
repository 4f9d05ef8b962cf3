using System;
using ICSharpCode.SharpZipLib.Zip;

namespace BraroNix
{
    public static class ZipHelper
    {
        /// <summary>
        /// 解压zip文件到目录，含子目录，覆盖已有文件
        /// </summary>
        /// <param name="zipFile">zip文件</param>
        /// <param name="folder">目标目录</param>
        /// <returns>解压成功返回true</returns>
        public static bool UnZip(string zipFile, string folder)
        {
            try
            {
                new FastZip().ExtractZip(zipFile, folder, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
