/*
 * Hosts a fixed-size window whose embedded browser shows one remote patcher page and lets that
 * page drive native actions. Navigations to the custom scheme are turned into commands. The
 * allowed page loads in place, and other pages on the same host open externally. When that page
 * first finishes loading, the form signals it and starts an update. The Updater runs on a worker
 * thread and reports back through Notify, which posts each report to the page as a script call on
 * the UI thread. The busy and ready flags decide which commands run and whether the window may
 * close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

public sealed class Launcher : Form
{
    private readonly WebBrowser browser;
    private readonly Updater updater;
    /// <summary>
    /// True from the start of an update until the worker's finally block clears it on the UI
    /// thread; while set, closing is refused and play, setup and exit are ignored.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set only when the updater reports patchingStatusReady, and cleared at each new update; play
    /// requires it.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set on the first completed load from the launcher host, so the update starts only once and
    /// the timer's fallback panel is skipped.
    /// </summary>
    private bool loaded;

    public Launcher()
    {
        browser = new WebBrowser();
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Eltelio RO · Midgard Austral";
        ClientSize = new Size(960, 660);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = Size;
        MaximumSize = Size;
        MaximizeBox = false;
        updater = new Updater(AppDomain.CurrentDomain.BaseDirectory);
        updater.Notify = Notify;

        browser.Dock = DockStyle.Fill;
        browser.ScriptErrorsSuppressed = true;
        browser.IsWebBrowserContextMenuEnabled = false;
        browser.WebBrowserShortcutsEnabled = false;
        browser.AllowWebBrowserDrop = false;
        browser.ObjectForScripting = new Bridge(this);
        Controls.Add(browser);
        browser.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e) {
            if (e.Url.Scheme == "about") return;
            if (e.Url.Scheme == "eltelio") { e.Cancel = true; Command(e.Url.AbsolutePath.TrimStart('/')); return; }
            bool allowed = e.Url.Scheme == "https" && e.Url.Host == "launcher.example" && e.Url.AbsolutePath == "/patcher/index.html";
            // Any other page on the launcher host opens in the default browser, while pages on
            // other hosts are only blocked.
            if (!allowed) { e.Cancel = true; if (e.Url.Scheme == "https" && e.Url.Host == "launcher.example") System.Diagnostics.Process.Start(e.Url.AbsoluteUri); }
        };
        browser.DocumentCompleted += delegate(object sender, WebBrowserDocumentCompletedEventArgs e) {
            if (loaded || browser.Url == null || browser.Url.Host != "launcher.example") return;
            loaded = true;
            // The page may not define this function, so script failures are ignored.
            try { browser.Document.InvokeScript("eltelioNativeReady"); } catch {}
            Command("start_update");
        };
        Shown += delegate(object sender, EventArgs e) {
            browser.Navigate("https://launcher.example/patcher/index.html");
        };
        FormClosing += delegate(object s, FormClosingEventArgs e) {
            if (busy) { e.Cancel = true; MessageBox.Show("Espera a que termine la actualización. Si falló la conexión, aparecerá la opción de reintentar.", "Eltelio RO"); }
        };
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        timer.Interval = 20000;
        // Fires once after 20 seconds. If nothing has loaded, it swaps the browser for a retry
        // panel, and the retry button restores the browser, navigates again and rearms the timer.
        timer.Tick += delegate(object sender, EventArgs e) {
            timer.Stop();
            if (!loaded) {
                Controls.Clear();
                FlowLayoutPanel fallback = new FlowLayoutPanel();
                fallback.Dock = DockStyle.Fill;
                fallback.Padding = new Padding(30);
                fallback.Controls.Add(new Label { Text = "No pudimos cargar el lanzador. Comprueba tu conexión a Internet.", AutoSize = true });
                Button retry = new Button { Text = "Reintentar", AutoSize = true };
                retry.Click += delegate { Controls.Clear(); Controls.Add(browser); browser.Navigate("https://launcher.example/patcher/index.html"); timer.Start(); };
                fallback.Controls.Add(retry);
                Controls.Add(fallback);
            }
        };
        timer.Start();
    }

    private void Notify(string name, object[] args)
    {
        if (IsDisposed) return;
        // Reports arrive from the worker thread, so both the flag and the script call are posted
        // to the UI thread.
        BeginInvoke(new Action(delegate {
            if (name == "patchingStatusReady") ready = true;
            try { if (browser.Document != null) browser.Document.InvokeScript(name, args); } catch {}
        }));
    }

    public void Command(string command)
    {
        // Calls from other threads are re-posted to the UI thread. Every command is then refused
        // unless the exact patcher page is loaded.
        if (InvokeRequired) { BeginInvoke(new Action(delegate { Command(command); })); return; }
        if (browser.Url == null || browser.Url.Scheme != "https" || browser.Url.Host != "launcher.example" || browser.Url.AbsolutePath != "/patcher/index.html") return;
        if (command == "start_update" && !busy)
        {
            busy = true;
            ready = false;
            System.Threading.Tasks.Task.Run(delegate {
                try { updater.Run(); }
                catch (Exception exception) { Notify("patchingStatusError", new object[] { exception.Message }); }
                finally { BeginInvoke(new Action(delegate { busy = false; })); }
            });
        }
        else if (command == "play" && ready && !busy)
        {
            // Close runs only if the process started, so on failure the launcher stays open and
            // shows the error.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(updater.Root, "Ragexe_patched.exe")) { WorkingDirectory = updater.Root }); Close(); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "No se pudo abrir Eltelio RO"); }
        }
        else if (command == "setup" && !busy)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(updater.Root, "Setup.exe")) { WorkingDirectory = updater.Root }); }
            catch (Exception exception) { MessageBox.Show(exception.Message, "No se pudo abrir la configuración"); }
        }
        else if (command == "exit" && !busy) Close();
    }
}
