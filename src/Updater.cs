using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;

public sealed class ReleaseFile
{
    public string path;
    public string sha256;
    public long size;
}

public sealed class ReleasePatch
{
    public int id;
    public string version;
    public string url;
    public string sha256;
    public long size;
    public List<ReleaseFile> files;
}

public sealed class ReleaseFeed
{
    public int schema;
    public List<ReleasePatch> patches;
}

public sealed class LocalVersion
{
    public int last_patch;
}

public sealed class SignedRelease
{
    public int schema;
    public string algorithm;
    public string key_id;
    public string payload;
    public string signature;
}

public sealed class Updater
{
    public const string FeedURL = "https://patch-server.example/patcher/releases.signed.json";
    public readonly string Root;
    public Action<string, object[]> Notify = delegate { };
    public volatile bool Cancel;
    private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 16000000 };
    /// <summary>
    /// Root always ends with exactly one separator, so the StartsWith(Root) checks in Safe cannot
    /// match a sibling folder: "C:\Game" becomes "C:\Game\", which "C:\Games\x" does not start
    /// with.
    /// </summary>
    public Updater(string root) { Root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
    private void ThrowIfCanceled(){ if (Cancel) throw new OperationCanceledException("Actualización cancelada. Puedes reintentarlo cuando quieras."); }
    /// <summary>
    /// Returns 64 lowercase hex characters, so callers either compare ignoring case or lowercase
    /// the listed hash first.
    /// </summary>
    public static string Hash(string path){ using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-","").ToLowerInvariant(); }
    public string Safe(string path)
    {
        // A colon is refused anywhere, which covers drive letters, drive-relative paths like
        // "C:data.grf" and alternate data streams; a leading slash would make the path rooted.
        if (string.IsNullOrEmpty(path) || path.Length > 220 || path.Contains(":") || path.StartsWith("/") || path.StartsWith("\\")) throw new Exception("Ruta de actualización inválida.");
        string relative = path.Replace('\\', '/'); var parts = relative.Split('/');
        // Empty segments catch "a//b" and trailing slashes. Trailing dots and spaces are refused
        // because Windows drops them, so "ElsaFen.exe." would otherwise resolve to a protected
        // name.
        if (parts.Any(p => p == ".." || p == "." || p == "" || p.EndsWith(".") || p.EndsWith(" ") || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)) throw new Exception("Ruta de actualización inválida.");
        string relativeWindows = string.Join(Path.DirectorySeparatorChar.ToString(), parts);
        // Protected folders are matched only as the first segment, while ElsaFen.exe is protected
        // only at the game root.
        if (parts[0].Equals(".eltelio", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("savedata", StringComparison.OrdinalIgnoreCase) || parts[0].Equals("ScreenShot", StringComparison.OrdinalIgnoreCase) || relativeWindows.Equals("ElsaFen.exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("El parche intenta modificar un archivo protegido.");
        string full = Path.GetFullPath(Path.Combine(Root, relativeWindows));
        // Checked after GetFullPath, so any form the earlier filters let through still has to
        // resolve inside Root.
        if (!full.StartsWith(Root, StringComparison.OrdinalIgnoreCase)) throw new Exception("Ruta fuera del juego.");
        // Never follow pre-created directory links or junctions when extracting files.
        for (string parent = Path.GetDirectoryName(full); parent != null && parent.StartsWith(Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
        {
            // The root itself is also checked before the loop stops, so a linked game folder is
            // refused as well.
            if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0) throw new Exception("No se puede actualizar una carpeta enlazada.");
            if (parent.Equals(Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) break;
        }
        // An existing target that is a link is refused, so a copy cannot write through it to
        // somewhere outside the game.
        if (File.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new Exception("No se puede actualizar un archivo enlazado.");
        return full;
    }
    private static Uri Trusted(string url)
    {
        Uri u;
        // The patch URL must use https, the fixed host and default port, sit under
        // /patcher/patches/ and carry no user info.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https" || u.Host != "patch-server.example" || !u.IsDefaultPort || !u.AbsolutePath.StartsWith("/patcher/patches/", StringComparison.Ordinal) || u.UserInfo != "") throw new Exception("Origen del parche inválido.");
        return u;
    }
    private HttpWebResponse Response(Uri uri, long start)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so every byte comes from the URI that was checked; any 3xx
        // fails later as not OK or PartialContent.
        request.Timeout = 20000; request.ReadWriteTimeout = 30000; request.AllowAutoRedirect = false; request.UserAgent = "EltelioRO/1.0";
        if (start > 0) request.AddRange(start);
        return (HttpWebResponse)request.GetResponse();
    }
    public static string VerifyFeed(string content)
    {
        var ser = new JavaScriptSerializer { MaxJsonLength = 24000000 };
        var envelope = ser.Deserialize<SignedRelease>(content);
        // Envelope fields are checked before any base64 decoding; 22,000,000 base64 characters
        // decode to at most 16,500,000 bytes.
        if (envelope == null || envelope.schema != 1 || envelope.algorithm != "RSA-SHA256" || envelope.key_id != "eltelio-release-2026-01" || envelope.payload == null || envelope.payload.Length > 22000000 || envelope.signature == null) throw new Exception("Manifiesto de seguridad inválido.");
        var payload = Convert.FromBase64String(envelope.payload); var signature = Convert.FromBase64String(envelope.signature);
        using (var key = new RSACryptoServiceProvider())
        {
            key.PersistKeyInCsp = false; key.FromXmlString(ReleaseTrust.PublicKey);
            // The signature covers the raw payload bytes, so verification happens before any text
            // decoding or JSON parsing.
            if (!key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new Exception("La firma del parche no es válida. No se instalará ningún archivo.");
        }
        // The strict UTF-8 decoder throws on invalid bytes instead of silently replacing them.
        return new UTF8Encoding(false, true).GetString(payload);
    }
    public bool GameRunning()
    {
        string game = Path.Combine(Root, "Ragexe_patched.exe");
        if (!File.Exists(game)) return false;
        // Only a process whose image path is this installation's exe counts; same-named processes
        // from other folders are ignored, as are processes that cannot be opened.
        foreach (var process in Process.GetProcessesByName("Ragexe_patched"))
        {
            const int QueryLimitedInformation = 0x1000;
            IntPtr handle = OpenProcess(QueryLimitedInformation, false, process.Id);
            try
            {
                // The buffer holds 32768 characters so long paths fit; size is passed in as
                // capacity and comes back as the length written.
                var path = new StringBuilder(32768); int size = path.Capacity;
                if (handle != IntPtr.Zero && QueryFullProcessImageName(handle, 0, path, ref size) && Path.GetFullPath(path.ToString()).Equals(game, StringComparison.OrdinalIgnoreCase)) return true;
            }
            finally { if (handle != IntPtr.Zero) CloseHandle(handle); }
        }
        return false;
    }
    public void Run()
    {
        if (GameRunning()) throw new Exception("Cierra Eltelio RO antes de actualizar esta instalación.");
        string working = Path.Combine(Root, ".eltelio"); Directory.CreateDirectory(working);
        // The working folder holds the version file, staging and rollback copies, so it must not
        // redirect elsewhere.
        if ((File.GetAttributes(working) & FileAttributes.ReparsePoint) != 0) throw new Exception("La carpeta de actualización no puede ser un enlace.");
        // The 24,000,000-character read cap matches the MaxJsonLength used in VerifyFeed.
        string json; using (var r = Response(new Uri(FeedURL), 0)) using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) { char[] b=new char[8192]; var sb=new StringBuilder(); int n; while((n=s.Read(b,0,b.Length))>0){ if(sb.Length+n>24000000) throw new Exception("Manifiesto demasiado grande.");sb.Append(b,0,n);} json=VerifyFeed(sb.ToString()); }
        // This limit equals the serializer's MaxJsonLength, so an oversized feed fails here with a
        // clear message.
        if(json.Length>16000000) throw new Exception("Lista de actualizaciones demasiado grande.");
        var feed = serializer.Deserialize<ReleaseFeed>(json);
        if (feed == null || feed.schema != 1 || feed.patches == null || feed.patches.Count == 0 || feed.patches.Count > 10000) throw new Exception("Lista de actualizaciones inválida.");
        // Ids must be unique and positive, because they name the zip, stage and rollback folders
        // and set the install order.
        if (feed.patches.Select(p => p.id).Distinct().Count() != feed.patches.Count || feed.patches.Any(p => p.id <= 0)) throw new Exception("Versiones de parche inválidas.");
        string ver = Path.Combine(working, "version.json"); int current = 0;
        // An unreadable version file counts as 0, so every patch is applied again.
        if (File.Exists(ver)) try { current = serializer.Deserialize<LocalVersion>(File.ReadAllText(ver)).last_patch; } catch { current = 0; }
        // A feed whose highest id is below the installed one is refused instead of being treated
        // as up to date.
        if (current > feed.patches.Max(p => p.id)) throw new Exception("El servidor ofrece una versión anterior. Inténtalo más tarde.");
        foreach (var p in feed.patches.OrderBy(p => p.id).Where(p => p.id > current))
        {
            ThrowIfCanceled(); Validate(p);
            // Room is needed for the staged files plus the rollback copies (files total × 2), the
            // zip, and 100 MiB spare. Example: 500 MB of files and a 200 MB zip need 1,200 MB plus
            // 100 MiB.
            if (new DriveInfo(Path.GetPathRoot(Root)).AvailableFreeSpace < p.files.Sum(f => f.size) * 2 + p.size + 104857600) throw new Exception("No hay espacio suficiente para actualizar y guardar una copia de recuperación.");
            string zip = Path.Combine(working, "patch-" + p.id + ".zip"); Download(p, zip); Apply(p, zip);
            // The version is recorded only after Apply succeeds, so an interrupted run reapplies
            // this patch.
            string tmp = ver + ".new"; File.WriteAllText(tmp, serializer.Serialize(new LocalVersion { last_patch=p.id }), Encoding.UTF8);
            // The zip is deleted only after the version is saved, so a crash in between still lets
            // Download reuse the verified file.
            if (File.Exists(ver)) File.Replace(tmp, ver, null); else File.Move(tmp, ver); File.Delete(zip); current = p.id;
        }
        if (!File.Exists(Path.Combine(Root, "Ragexe_patched.exe")) || !File.Exists(Path.Combine(Root,"data.grf")) || !File.Exists(Path.Combine(Root,"rdata.grf"))) throw new Exception("Faltan archivos base. Completa la instalación de Eltelio RO.");
        Notify("patchingStatusReady", new object[0]);
    }
    private void Validate(ReleasePatch p)
    {
        Trusted(p.url);
        if (p.size <= 0 || p.size > 2000000000L || p.files == null || p.files.Count == 0 || p.files.Count > 20000 || !IsHash(p.sha256)) throw new Exception("Datos del parche inválidos.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total=0;
        // Paths are de-duplicated by their resolved full path, ignoring case, so "a/b" and "A\b"
        // collide.
        foreach (var f in p.files) { if (f.size<0 || f.size>4000000000L || !IsHash(f.sha256) || !seen.Add(Safe(f.path))) throw new Exception("Archivos del parche inválidos."); total += f.size; }
        if (total>12000000000L) throw new Exception("El parche supera el tamaño permitido.");
    }
    private static bool IsHash(string s){ return s != null && s.Length==64 && s.All(c=>"0123456789abcdefABCDEF".IndexOf(c)>=0); }
    private void Download(ReleasePatch p, string zip)
    {
        // A complete zip with the right size and hash from an earlier run is reused without
        // downloading.
        if (File.Exists(zip) && new FileInfo(zip).Length == p.size && Hash(zip).Equals(p.sha256, StringComparison.OrdinalIgnoreCase)) return;
        string part = zip + ".part"; long done = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A partial file that is already full size or larger cannot be resumed, so it is
        // discarded.
        if (done >= p.size) { File.Delete(part); done = 0; }
        using (var r = Response(Trusted(p.url), done))
        {
            // If the server ignored the Range header, the download restarts and the partial file
            // is truncated.
            if (done > 0 && r.StatusCode != HttpStatusCode.PartialContent) { done = 0; }
            if (r.StatusCode != HttpStatusCode.OK && r.StatusCode != HttpStatusCode.PartialContent) throw new Exception("Descarga no disponible.");
            // The server must confirm the exact range: done=1000, size=5000 requires "bytes
            // 1000-4999/5000".
            if (done > 0 && !string.Equals(r.Headers["Content-Range"], "bytes " + done + "-" + (p.size - 1) + "/" + p.size, StringComparison.OrdinalIgnoreCase)) throw new Exception("Respuesta de descarga incompleta.");
            using (var input = r.GetResponseStream()) using (var output = new FileStream(part, done > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[128 * 1024]; long total=done; int n; var sw=Stopwatch.StartNew(); long last=0;
                // Progress goes out at most every 250 ms; speed counts only the bytes fetched in
                // this session.
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { ThrowIfCanceled(); total += n; if (total>p.size) throw new Exception("Tamaño de descarga incorrecto."); output.Write(buffer, 0, n); if(sw.ElapsedMilliseconds-last>250){ Notify("eltelioDownload", new object[]{total,p.size,(total-done)/Math.Max(1,sw.Elapsed.TotalSeconds),p.version}); last=sw.ElapsedMilliseconds; } }
            }
        }
        // A bad download is deleted so the next attempt starts from zero instead of resuming
        // corrupt data.
        ThrowIfCanceled(); Notify("eltelioVerifying", new object[]{p.version}); if (new FileInfo(part).Length != p.size || !Hash(part).Equals(p.sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(part); throw new Exception("El parche no pasó la verificación. Reintenta la descarga."); }
        if (File.Exists(zip)) File.Delete(zip); File.Move(part, zip);
    }
    public void Apply(ReleasePatch p, string zip)
    {
        // Validated again because Apply is public and can be called without Run.
        Validate(p);
        if (Hash(zip) != p.sha256.ToLowerInvariant()) throw new Exception("Firma SHA-256 del archivo incorrecta.");
        string working = Path.Combine(Root, ".eltelio"), stage = Path.Combine(working, "stage-" + p.id), rollback = Path.Combine(working, "rollback-" + p.id);
        if (Directory.Exists(stage)) Directory.Delete(stage, true); Directory.CreateDirectory(stage);
        // ToDictionary throws on paths that differ only in case or slash direction.
        var expected = p.files.ToDictionary(f=>f.path.Replace('\\','/'), StringComparer.OrdinalIgnoreCase);
        using (var archive = ZipFile.OpenRead(zip))
        {
            // Equal counts, the seen set and the lookup together require a one-to-one match
            // between zip entries and listed files.
            if (archive.Entries.Count != expected.Count) throw new Exception("Contenido del parche inesperado.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); int done=0;
            foreach (var e in archive.Entries)
            {
                ThrowIfCanceled(); string relative = e.FullName.Replace('\\','/');
                // e.Length is the uncompressed size, compared before anything is extracted.
                ReleaseFile spec; if (!seen.Add(relative) || !expected.TryGetValue(relative, out spec) || e.Length != spec.size) throw new Exception("Archivo inesperado dentro del parche.");
                // Safe only validates here; extraction goes into the freshly emptied stage folder,
                // never the game folder.
                Safe(relative); string target = Path.Combine(stage, relative.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(target)); e.ExtractToFile(target);
                if (Hash(target) != spec.sha256.ToLowerInvariant()) throw new Exception("Verificación fallida: " + relative);
                Notify("patchingStatusInstalling", new object[]{++done,p.files.Count});
            }
        }
        // Checked again because extraction can take long enough for the game to be started in the
        // meantime.
        ThrowIfCanceled(); if (GameRunning()) throw new Exception("Cierra el juego para instalar el parche.");
        Directory.CreateDirectory(rollback); var backed=new List<string>();
        try
        {
            foreach (var spec in p.files)
            {
                string s=Safe(spec.path), b=Path.Combine(rollback,spec.path.Replace('/',Path.DirectorySeparatorChar)), source=Path.Combine(stage,spec.path.Replace('/',Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(s));
                // The path is recorded after the backup but before the overwrite, so a failed
                // overwrite is still restored.
                if (File.Exists(s)) { Directory.CreateDirectory(Path.GetDirectoryName(b)); File.Copy(s,b,true); backed.Add(spec.path); File.Copy(source,s,true); }
                else { backed.Add(spec.path); File.Copy(source,s); }
            }
        }
        catch
        {
            // Restores in reverse order. A file with no backup was new and is deleted. I/O and
            // access errors are skipped so the remaining files still get restored.
            foreach(var old in ((IEnumerable<string>)backed).Reverse())
                try { string b=Path.Combine(rollback,old.Replace('/',Path.DirectorySeparatorChar)), s=Safe(old); if(File.Exists(b)) File.Copy(b,s,true); else if(File.Exists(s)) File.Delete(s); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw new Exception("No se pudo instalar el parche. Cierra el juego y reintenta. La versión anterior se conserva en .eltelio/rollback-"+p.id+".");
        }
        // The stage is removed only on success; the rollback folder is kept either way.
        Directory.Delete(stage, true);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(int access, bool inherit, int id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
}
