/*
 * Starts the form only if it creates the named mutex; a later launch finds it held, shows a notice
 * and exits. The using block holds the mutex until the form closes.
 */
using System;
using System.Windows.Forms;

namespace Albevel
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool created;
            using (new System.Threading.Mutex(true, "VelveLix_SingleInstance_v1", out created))
            {
                if (!created)
                {
                    MessageBox.Show("归巢已经在运行了，请到任务栏看一下。", "归巢",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }
    }
}
