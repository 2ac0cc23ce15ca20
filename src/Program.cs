/*
 * Entry point with two modes. Given --update-only and a folder, it runs the Updater there without
 * a window, writes any exception to a file and returns 1. Otherwise it shows the launcher once per
 * install folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Forces TLS 1.2 for connections made through the .NET networking stack in this process.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        if (args.Length >= 2 && args[0] == "--update-only")
        {
            try { new Updater(args[1]).Run(); return 0; }
            catch (Exception exception) { File.WriteAllText(Path.Combine(args[1], "update-test-error.txt"), exception.ToString()); return 1; }
        }
        string hash;
        // The mutex name comes from a SHA-256 hash of the install folder, so copies in different
        // folders can run side by side while a second start in the same folder is refused.
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(AppDomain.CurrentDomain.BaseDirectory))).Replace("-", "");
        bool created;
        using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "Local\\EltelioRO-" + hash, out created))
        {
            if (!created) { MessageBox.Show("El lanzador de Eltelio RO ya está abierto."); return 0; }
            try
            {
                // Sets a per-user browser emulation value for this executable's name before the
                // form is created. Any failure is ignored, and the launcher still starts.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION")) key.SetValue(Path.GetFileName(Application.ExecutablePath), 11001, Microsoft.Win32.RegistryValueKind.DWord);
            }
            catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Launcher());
            return 0;
        }
    }
}
