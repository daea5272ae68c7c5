using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaFen;

/// <summary>Delta updater. Verifies the manifest signature, reuses any chunk
/// already on disk, rebuilds every changed file from chunks, promotes the staged
/// copies and removes what the new manifest no longer asks for.</summary>
internal class Updater
{
    public static readonly string Root
          = Environment.GetEnvironmentVariable("ZALVILIO_LAUNCHER_URL")
         ?? "http://203.0.113.10/launcher/";
    private static HttpClient MakeHttp()
    {
        // Raises the per-host connection cap so the eight download workers are not serialized.
        System.Net.ServicePointManager.DefaultConnectionLimit    = 16;
        return new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
    }
    private static readonly HttpClient   Http = MakeHttp();
    public  readonly string Dir;
    public  readonly string BaseUrl;

    // Download limit in bytes per second; zero or less means unthrottled.
    public static double LimitBytesPerSec;
    static readonly object ThrottleLock = new();
    static DateTime ThrottleTime = DateTime.UtcNow;
    static double Allowance;
    static async Task Throttle(long Bytes, CancellationToken Ct)
    {
        double Limit = LimitBytesPerSec;
        if (Limit <= 0) return;
        TimeSpan Wait;
        lock (ThrottleLock)
        {
            DateTime Now = DateTime.UtcNow;
            // Token bucket: allowance refills at Limit bytes per second and is capped at one
            // second's worth. At 1,000,000 B/s, a 3,000,000-byte chunk on a full bucket leaves
            // -2,000,000, so the caller waits 2 s.
            Allowance = Math.Min(Limit, Allowance + (Now - ThrottleTime).TotalSeconds * Limit);
            ThrottleTime = Now;
            Allowance -= Bytes;
            // The bytes are charged before the wait, so concurrent workers queue up behind the
            // debt rather than each seeing a full bucket.
            Wait = Allowance < 0 ? TimeSpan.FromSeconds(-Allowance / Limit) : TimeSpan.Zero;
        }
        if (Wait > TimeSpan.Zero) await Task.Delay(Wait, Ct);
    }

    public Action<string>       Status      = _ => { };
    public Action<long, long>   Progress    = (_, _) => { };
    public Action<bool>         Downloading = _ => { };

    public Updater(string InstallDir, string GameBaseUrl) { Dir = InstallDir; BaseUrl = GameBaseUrl; }
    private string Full(string Rel) => Path.Combine(Dir, Rel.Replace('/', '\\'));
    private string StateDir  => Path.Combine(Dir, ".launcher");
    private string StatePath => Path.Combine(StateDir, "installed.json");

    public static async Task<Manifest> FetchManifest(string BaseUrl)
    {
        // The tick query string keeps caches from serving a stale manifest or signature. Both are
        // fetched with the same value.
        string T = "?t=" + DateTime.UtcNow.Ticks;
        byte[] Bytes = await Http.GetByteArrayAsync(BaseUrl + "manifest.json" + T);
        byte[] Signature = await Http.GetByteArrayAsync(BaseUrl + "manifest.sig" + T);
        // The manifest is parsed only after its signature checks out against the exact bytes
        // received.
        if (!Sig.Verify(Bytes, Signature))
            throw new Exception(Loc.T("BadManifest"));
        return Json.Read<Manifest>(Bytes);
    }

    public Manifest Installed()
    {
        // A missing or unreadable state file means no install is recorded, and null is returned.
        try   { return Json.Read<Manifest>(File.ReadAllBytes(StatePath)); }
        catch { return null; }
    }

    // A file from the previous install is only taken as current when its length and
    // last-write time on disk still match what was recorded when it was installed.
    private Dictionary<string, FileEntry> Trusted(Manifest Old)
    {
        Dictionary<string, FileEntry> R = new(StringComparer.OrdinalIgnoreCase);
        if (Old == null) return R;
        foreach (FileEntry F in Old.Files)
        {
            FileInfo Info = new(Full(F.Path));
            if (!Info.Exists || Info.Length != F.Size) continue;
            // The recorded Mtime is compared in exact ticks, so any touch to a file makes it
            // untrusted even if its bytes are unchanged.
            if (Info.LastWriteTimeUtc.Ticks == F.Mtime) R[F.Path] = F;
        }
        return R;
    }

    public bool UpToDate(Manifest M)
    {
        Dictionary<string, FileEntry> Have = Trusted(Installed());
        return M.Files.All(F => Have.TryGetValue(F.Path, out FileEntry H) && Same(H, F));
    }
    private static bool Same(FileEntry A, FileEntry B) =>
        A.Size == B.Size && A.Chunks.Select(C => C.Hash).SequenceEqual(B.Chunks.Select(C => C.Hash));

    public async Task Update(Manifest M, bool Verify, CancellationToken Ct)
    {
        Directory.CreateDirectory(StateDir);
        Manifest Old = Installed();

        // Where to get a chunk: the trusted files already in place.
        Dictionary<string, FileEntry> Known = Verify ? new Dictionary<string, FileEntry>() : Trusted(Old);
        Dictionary<string, Source> Sources = [];
        foreach (FileEntry F in Known.Values) AddSources(F, Sources);

        // Find what is missing
        List<FileEntry> OnDisk = [];
        int Checked = 0;
        foreach (FileEntry F in M.Files)
        {
            Ct.ThrowIfCancellationRequested();
            Checked++;
            // A file whose recorded copy is trusted and has identical chunk hashes needs no work.
            if (Known.TryGetValue(F.Path, out FileEntry Have) && Same(Have, F)) continue; // already confirmed, nothing to read back
            // Files listed in the trusted set but changed in content skip the scan. Their chunks
            // are already registered as sources by AddSources.
            if (!Known.ContainsKey(F.Path) && File.Exists(Full(F.Path)))
            {
                // A file the trusted set did not vouch for may still hold part of the payload, so look at what is there
                // before queueing anything: chunks that are still present come from the disk instead of the network.
                Status(Loc.F("Checking", Checked, M.Files.Count));
                bool Complete = await Task.Run(() => ScanInPlace(F, Sources, Ct));
                if (Complete) continue;
            }
            OnDisk.Add(F);
        }
        // Chunks with no on-disk source are queued once per hash, even when several files or
        // positions share that hash.
        List<Chunk> Queued = OnDisk.SelectMany(F => F.Chunks).Where(C => !Sources.ContainsKey(C.Hash)).GroupBy(C => C.Hash).Select(G => G.First()).ToList();

        // Stage the missing chunks
        string Staging = Path.Combine(StateDir, "chunks");
        Directory.CreateDirectory(Staging);

        long Resumed   = new DirectoryInfo(Staging).EnumerateFiles().Sum(F => F.Length);
        // The space estimate is the larger of the raw bytes to stage and the bytes of the files
        // being rebuilt, plus 256 MiB of headroom. Chunks already staged from an interrupted run
        // are subtracted, since they need no new space.
        long Needed    = Math.Max(Queued.Sum(C => (long)C.Size), OnDisk.Sum(F => F.Size)) + 256L * 1024 * 1024;
        long Free      = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Dir))).AvailableFreeSpace;
        if (Needed - Resumed > Free)
            throw new Exception(Loc.F("DiskFull", (Needed - Resumed) / 1e9, Free / 1e9, Path.GetPathRoot(Path.GetFullPath(Dir))));

        long Total   = Queued.Sum(C => (long)C.Stored);
        long Done    = 0;
        Queue<Chunk> Queue = new(Queued);
        Status(Loc.T("Downloading"));
        Progress(Done, Total);
        Downloading(true);
        try
        {
            await Task.WhenAll(Enumerable.Range(0, 8).Select(async _ =>
            {
                while (true)
                {
                    Chunk C;
                    lock (Queue) { if (Queue.Count == 0) return; C = Queue.Dequeue(); }
                    string Dest = Path.Combine(Staging, C.Hash);
                    // A staged chunk left from an earlier run is reused only if its content still
                    // hashes to its file name.
                    if (!File.Exists(Dest) || ReadStaged(Dest) == null)
                        await Download(BaseUrl, C, Dest, Ct);
                    Progress(Interlocked.Add(ref Done, C.Stored), Total);
                }
            }));
        }
        finally
        {
            Downloading(false);
        }

        // Build the new files
        Status(Loc.T("Applying"));
        Dictionary<string, int> Uses = OnDisk.SelectMany(F => F.Chunks).GroupBy(C => C.Hash).ToDictionary(G => G.Key, G => G.Count());
        foreach (FileEntry F in OnDisk)
        {
            Ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(Path.GetDirectoryName(Full(F.Path)));
            using FileStream Out = File.Create(Full(F.Path) + ".rift_new");
            foreach (Chunk C in F.Chunks)
            {
                // Chunks come first from a source file, then from staging, and last from a fresh
                // download. Each read is hash-checked, so a source that changed since it was
                // recorded falls through to the next option.
                byte[] Bytes = Sources.TryGetValue(C.Hash, out Source Src) ? ReadSource(Src, C) : null;
                if (Bytes == null) Bytes = ReadStaged(Path.Combine(Staging, C.Hash));
                if (Bytes == null)
                {
                    await Download(BaseUrl, C, Path.Combine(Staging, C.Hash), Ct);
                    Bytes = ReadStaged(Path.Combine(Staging, C.Hash));
                    if (Bytes == null) throw new Exception(Loc.F("BadChunk", C.Hash));
                }
                Out.Write(Bytes, 0, Bytes.Length);
                // A chunk's staged copy is deleted once its last use in the files being rebuilt is
                // written, unless it also lives in a source file. Chunks shared across files stay
                // until the final file that needs them.
                if (--Uses[C.Hash] == 0 && !Sources.ContainsKey(C.Hash))
                { try { File.Delete(Path.Combine(Staging, C.Hash)); } catch { } }
            }
        }

        // Promote them together, then drop what the new build no longer ships
        foreach (FileEntry F in OnDisk)
        {
            string Target = Full(F.Path);
            try { if (File.Exists(Target)) File.Delete(Target); }
            catch (IOException) { throw new Exception(Loc.F("CloseGame", F.Path)); }
            File.Move(Target + ".rift_new", Target);
        }
        // Path matching is case-insensitive, as Windows file names are.
        HashSet<string> Keep = new(M.Files.Select(F => F.Path), StringComparer.OrdinalIgnoreCase);
        if (Old != null)
            foreach (FileEntry F in Old.Files.Where(F => !Keep.Contains(F.Path)))
                try { File.Delete(Full(F.Path)); } catch { }

        // Trust new timestamps now that the tree is final
        foreach (FileEntry F in M.Files) F.Mtime = new FileInfo(Full(F.Path)).LastWriteTimeUtc.Ticks;
        // State is written last, so an interrupted update leaves the previous manifest and the
        // next run rescans.
        File.WriteAllBytes(StatePath, Json.Write(M));
        try { Directory.Delete(Staging, true); } catch { }
        Status(Loc.T("Ready"));
    }

    struct Source { public string Path; public long Offset; }

    private void AddSources(FileEntry F, Dictionary<string, Source> Sources)
    {
        long Offset = 0;
        foreach (Chunk C in F.Chunks)
        {
            // A source offset is the sum of the sizes of the earlier chunks. For chunk sizes 4 and
            // 6, the third chunk starts at offset 10.
            Sources[C.Hash] = new Source { Path = Full(F.Path), Offset = Offset };
            Offset += C.Size;
        }
    }

    // Reads every chunk at its place in the file on disk; the ones that match are noted as sources.
    // True only when the length matches and every chunk is already there.
    private bool ScanInPlace(FileEntry F, Dictionary<string, Source> Sources, CancellationToken Ct)
    {
        // A file longer or shorter than expected is never reported complete, even if every chunk
        // matches at its offset.
        bool Complete = new FileInfo(Full(F.Path)).Length == F.Size;
        long Offset = 0;
        using (FileStream In = File.OpenRead(Full(F.Path)))
        {
            foreach (Chunk C in F.Chunks)
            {
                Ct.ThrowIfCancellationRequested();
                byte[] Buf = new byte[C.Size];
                In.Position = Offset;
                int Got = ReadFull(In, Buf);
                // A chunk that matches is recorded at this path and offset, so a later file with
                // the same hash can copy it from here.
                if (Got == C.Size && Hash.Of(Buf, 0, Got) == C.Hash)
                    Sources[C.Hash] = new Source { Path = Full(F.Path), Offset = Offset };
                else
                    Complete = false;
                Offset += C.Size;
            }
        }
        return Complete;
    }

    // Reads one chunk at its offset in a source file. A missing file, a short read
    // or a hash mismatch is the same as empty.
    static byte[] ReadSource(Source Src, Chunk C)
    {
        try
        {
            byte[] Buf = new byte[C.Size];
            using (FileStream F = File.OpenRead(Src.Path))
            {
                F.Position = Src.Offset;
                if (ReadFull(F, Buf) != C.Size) return null;
            }
            return Hash.Of(Buf, 0, Buf.Length) == C.Hash ? Buf : null;
        }
        catch { return null; }
    }

    static byte[] ReadStaged(string P)
    {
        try
        {
            byte[] B = File.ReadAllBytes(P);
            return Hash.Of(B, 0, B.Length) == Path.GetFileName(P) ? B : null;
        }
        catch { return null; }
    }

    static async Task Download(string BaseUrl, Chunk C, string Dest, CancellationToken Ct)
    {
        // Chunks are fetched from a folder named after the first two characters of the hash.
        string Url = BaseUrl + "chunks/" + C.Hash.Substring(0, 2) + "/" + C.Hash;
        // Up to four attempts are made, with waits of 1, 2 and 3 seconds between them. The fourth
        // failure, or any failure after cancellation, is thrown to the caller.
        for (int Attempt = 1; ; Attempt++)
        {
            try
            {
                await Throttle(C.Stored, Ct);
                using HttpResponseMessage R = await Http.GetAsync(Url, Ct);
                R.EnsureSuccessStatusCode();
                byte[] Raw = await R.Content.ReadAsByteArrayAsync();
                // A positive Packed means the body is deflate-compressed. The result is always
                // checked against the raw Size and hash.
                byte[] Data = C.Packed > 0 ? Inflate(Raw, C.Size) : Raw;
                if (Data.Length != C.Size || Hash.Of(Data, 0, Data.Length) != C.Hash)
                    throw new IOException("bad chunk " + C.Hash);
                File.WriteAllBytes(Dest, Data);
                return;
            }
            catch (Exception) when (Attempt < 4 && !Ct.IsCancellationRequested)
            {
                await Task.Delay(1000 * Attempt, Ct);
            }
        }
    }

    static byte[] Inflate(byte[] Raw, int Size)
    {
        byte[] Data = new byte[Size];
        using (DeflateStream Z = new(new MemoryStream(Raw), CompressionMode.Decompress)) ReadFull(Z, Data);
        return Data;
    }

    static int ReadFull(Stream S, byte[] B)
    {
        int Got = 0, N;
        while (Got < B.Length && (N = S.Read(B, Got, B.Length - Got)) > 0) Got += N;
        return Got;
    }

    /// <summary>Upgrades the launcher itself: rename the executable aside, move the new one into place, re-exec. Windows allows renaming a running EXE, which is why this does not need a helper process.</summary>
    public static async Task<bool> SelfUpdate(Manifest M, string BaseUrl)
    {
        // Only a manifest offering a parseable launcher version above this one triggers a swap.
        if (M.Launcher == null || !Version.TryParse(M.LauncherVersion, out Version New) || New <= Version.Parse(App.Version)) return false;
        string Exe = Process.GetCurrentProcess().MainModule.FileName;
        string Tmp = Exe + ".new";
        using (FileStream Out = File.Create(Tmp))
            foreach (Chunk C in M.Launcher.Chunks)
            {
                string Part = Tmp + ".part";
                await Download(BaseUrl, C, Part, CancellationToken.None);
                byte[] Bytes = File.ReadAllBytes(Part);
                Out.Write(Bytes, 0, Bytes.Length);
                File.Delete(Part);
            }
        // A leftover .old from the previous swap is removed first, since File.Move fails when the
        // target exists.
        try { File.Delete(Exe + ".old"); } catch { }
        File.Move(Exe, Exe + ".old");
        File.Move(Tmp, Exe);
        // The restarted process gets the same arguments with exactly one --updated appended. Each
        // is quoted, with the backslashes before a quote or the end doubled and quotes escaped.
        Process.Start(Exe, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Where(A => A != "--updated").Concat(new[] { "--updated" })
            .Select(A => "\"" + Regex.Replace(Regex.Replace(A, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"")));
        return true;
    }

    /// <summary>Removes the engine files the launcher installed and the state it left behind, so the folder is as if nothing had ever been there. Anything else the player put in the folder is left alone.</summary>
    public void Uninstall()
    {
        Manifest M = Installed();
        if (M != null)
            foreach (FileEntry F in M.Files)
            {
                try { File.Delete(Full(F.Path)); }
                catch (IOException)                 { throw new Exception(Loc.F("CloseGame", F.Path)); }
                catch (UnauthorizedAccessException) { throw new Exception(Loc.F("CloseGame", F.Path)); }
                try { File.Delete(Full(F.Path) + ".rift_new"); } catch { }
            }
        try { Directory.Delete(StateDir, true); } catch { }
        if (!Directory.Exists(Dir)) return;
        // Empty subfolders go (the engine tree), but only what is left empty — mods and files the player added stay.
        foreach (string D in Directory.EnumerateDirectories(Dir, "*", SearchOption.AllDirectories).OrderByDescending(D => D.Length))
            if (!Directory.EnumerateFileSystemEntries(D).Any()) try { Directory.Delete(D); } catch { }
        if (!Directory.EnumerateFileSystemEntries(Dir).Any()) try { Directory.Delete(Dir); } catch { }
    }

    /// <summary>Bytes the installed files take according to the recorded manifest.</summary>
    public long InstalledSize()
    {
        Manifest M = Installed();
        if (M == null) return 0;
        long S = 0;
        foreach (FileEntry F in M.Files) S += F.Size;
        return S;
    }
}
