using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        bool owner;
        using (new Mutex(true, "Local\\FemurLauncher", out owner))
        {
            if (!owner) { MessageBox.Show("Sternum Launcher is already open."); return; }
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}
