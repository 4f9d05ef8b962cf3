using System;
using System.Windows.Forms;

namespace BraroNix
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Form1 form = new Form1(args);
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}
