using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public sealed class ElsaFenTests
{
    private static string NewFolder() { string dir = Path.Combine(Path.GetTempPath(), "elsafen-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    // A patch zip made here with the given (path, content) entries, listed as the signed feed would list it.
    private static ReleasePatch Patch(string zip, params string[] entries)
    {
        var files = new List<ReleaseFile>();
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            for (int i = 0; i < entries.Length; i += 2)
            {
                // StreamWriter writes UTF-8 without a BOM, the same as File.WriteAllText, so the
                // temp-file hash matches the entry bytes.
                using (var w = new StreamWriter(archive.CreateEntry(entries[i]).Open())) w.Write(entries[i + 1]);
                string temp = Path.GetTempFileName(); File.WriteAllText(temp, entries[i + 1]);
                // Length equals the byte count only because the test content is ASCII.
                files.Add(new ReleaseFile { path = entries[i], sha256 = Updater.Hash(temp), size = entries[i + 1].Length });
                File.Delete(temp);
            }
        // Id 7 produces the stage-7 and rollback-7 folders that the assertions look for.
        return new ReleasePatch { id = 7, version = "1.0.7", url = "https://patch-server.example/patcher/patches/patch-7.zip", sha256 = Updater.Hash(zip), size = new FileInfo(zip).Length, files = files };
    }

    private static string Read(string root, string path) { return File.ReadAllText(Path.Combine(root, path)); }

    [Fact]
    public void ApplyInstallsPatchAndKeepsRollback()
    {
        string root = NewFolder(), zip = Path.Combine(NewFolder(), "patch.zip");
        Directory.CreateDirectory(Path.Combine(root, "System")); File.WriteAllText(Path.Combine(root, "System/iteminfo.lub"), "old");
        var patch = Patch(zip, "System/iteminfo.lub", "new items", "data/texture/logo.bmp", "logo");
        new Updater(root).Apply(patch, zip);
        Assert.Equal("new items", Read(root, "System/iteminfo.lub"));
        Assert.Equal("logo", Read(root, "data/texture/logo.bmp"));
        Assert.Equal("old", Read(root, ".eltelio/rollback-7/System/iteminfo.lub"));
        Assert.False(Directory.Exists(Path.Combine(root, ".eltelio/stage-7")));
    }

    [Fact]
    public void ApplyRefusesBadPatchesAndRollsBackFailedCopy()
    {
        string root = NewFolder(), zip = Path.Combine(NewFolder(), "patch.zip");
        Directory.CreateDirectory(Path.Combine(root, "System")); File.WriteAllText(Path.Combine(root, "System/iteminfo.lub"), "old");
        var updater = new Updater(root);
        var patch = Patch(zip, "data/new.txt", "new", "System/iteminfo.lub", "new items");

        // An all-zero string is still a well-formed hash, so Validate passes and the zip hash
        // check is what fails.
        string listed = patch.sha256; patch.sha256 = new string('0', 64);
        Assert.Equal("Firma SHA-256 del archivo incorrecta.", Assert.Throws<Exception>(() => updater.Apply(patch, zip)).Message);
        patch.sha256 = listed;

        // The second entry fails during staging, before any game file has been touched.
        string content = patch.files[1].sha256; patch.files[1].sha256 = new string('0', 64);
        Assert.StartsWith("Verificación fallida", Assert.Throws<Exception>(() => updater.Apply(patch, zip)).Message);
        Assert.Equal("old", Read(root, "System/iteminfo.lub"));
        // The first entry was extracted only into the stage folder, never into the game folder.
        Assert.False(File.Exists(Path.Combine(root, "data/new.txt")));
        patch.files[1].sha256 = content;

        // The renamed path is still valid, so the failure comes from the zip entry no longer
        // matching the list.
        patch.files[1].path = "System/other.lub";
        Assert.Equal("Archivo inesperado dentro del parche.", Assert.Throws<Exception>(() => updater.Apply(patch, zip)).Message);

        // Patch opens the zip in Create mode, which expects no existing file.
        File.Delete(zip);
        // A file named "blocked" makes creating the folder fail during install after two files
        // were copied, forcing a rollback.
        File.WriteAllText(Path.Combine(root, "blocked"), "a file where a folder should be");
        patch = Patch(zip, "data/new.txt", "new", "System/iteminfo.lub", "new items", "blocked/file.txt", "x");
        Assert.StartsWith("No se pudo instalar el parche", Assert.Throws<Exception>(() => updater.Apply(patch, zip)).Message);
        Assert.Equal("old", Read(root, "System/iteminfo.lub"));
        Assert.False(File.Exists(Path.Combine(root, "data/new.txt")));
    }

    [Fact]
    public void SafeRefusesPathsOutsideOrProtected()
    {
        string root = NewFolder(); var updater = new Updater(root);
        // Each path hits a different rule: "..", a leading slash, a leading backslash, and a
        // colon.
        foreach (string path in new[] { "../outside.txt", "/etc/passwd", "\\Windows\\win.ini", "C:data.grf" })
            Assert.Equal("Ruta de actualización inválida.", Assert.Throws<Exception>(() => updater.Safe(path)).Message);
        foreach (string path in new[] { ".eltelio/version.json", "savedata/slot1.sav", "ScreenShot/shot.jpg", "ElsaFen.exe" })
            Assert.Equal("El parche intenta modificar un archivo protegido.", Assert.Throws<Exception>(() => updater.Safe(path)).Message);
        Assert.Equal(Path.Combine(root, "data", "clientinfo.xml"), updater.Safe("data/clientinfo.xml"));
    }

    private static string Envelope(int schema, string algorithm, string keyId)
    {
        // The payload is a well-formed empty feed, and an all-zero signature cannot verify against
        // it.
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"schema\":1,\"patches\":[]}")), signature = Convert.ToBase64String(new byte[384]);
        return "{\"schema\":" + schema + ",\"algorithm\":\"" + algorithm + "\",\"key_id\":\"" + keyId + "\",\"payload\":\"" + payload + "\",\"signature\":\"" + signature + "\"}";
    }

    [Fact]
    public void VerifyFeedRefusesMalformedAndUnsignedEnvelopes()
    {
        // Each envelope differs from the accepted one in exactly one field.
        foreach (string envelope in new[] { Envelope(2, "RSA-SHA256", "eltelio-release-2026-01"), Envelope(1, "RSA-SHA1", "eltelio-release-2026-01"), Envelope(1, "RSA-SHA256", "other-key") })
            Assert.Equal("Manifiesto de seguridad inválido.", Assert.Throws<Exception>(() => Updater.VerifyFeed(envelope)).Message);
        // A well-formed envelope gets through the field checks and fails only at the signature.
        Assert.StartsWith("La firma del parche no es válida", Assert.Throws<Exception>(() => Updater.VerifyFeed(Envelope(1, "RSA-SHA256", "eltelio-release-2026-01"))).Message);
    }

    [Fact]
    public void UpdateOnlyRefusesStandInFeed()
    {
        string dir = NewFolder();
        Assert.Equal(1, Program.Main(new[] { "--update-only", dir }));
        Assert.Contains("La firma del parche no es válida", File.ReadAllText(Path.Combine(dir, "update-test-error.txt")));
        // The failure has to happen before any version file is written.
        Assert.False(File.Exists(Path.Combine(dir, ".eltelio/version.json")));
    }

    [Fact]
    public void LauncherShowsFallbackAndRetries()
    {
        using (var launcher = new Launcher())
        {
            launcher.Show();
            Assert.Equal("Eltelio RO · Midgard Austral", launcher.Text);
            DateTime end = DateTime.Now.AddSeconds(40);
            // Polls for up to 40 seconds, pumping messages so the form can switch to its fallback
            // panel.
            while (!(launcher.Controls[0] is FlowLayoutPanel) && DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            var fallback = Assert.IsType<FlowLayoutPanel>(launcher.Controls[0]);
            Assert.Equal("No pudimos cargar el lanzador. Comprueba tu conexión a Internet.", fallback.Controls[0].Text);
            var retry = Assert.IsType<Button>(fallback.Controls[1]);
            Assert.Equal("Reintentar", retry.Text);
            retry.PerformClick();
            // After a retry the fallback panel is gone and the browser is the only control.
            Assert.IsType<WebBrowser>(Assert.Single(launcher.Controls.Cast<Control>()));
        }
    }
}
