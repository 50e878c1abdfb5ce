/*
 * Entry point that enables visual styles and runs mainForm on an STA thread until the form closes.
 */
using System;
using System.Windows.Forms;

namespace NFC_test
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new mainForm());
        }
    }
}
