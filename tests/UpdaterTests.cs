/*
 * Runs Updater against its own temporary folder, which xUnit creates anew for each test and
 * Dispose deletes. Install writes small files plus a matching .launcher/installed.json, so each
 * test starts from a recorded install. One test checks that UpToDate accepts that install until a
 * file is rewritten. The other checks that Uninstall leaves only a file the manifest never listed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace BelsaFen.Tests;

public class UpdaterTests : IDisposable
{
    readonly string Dir = Path.Combine(Path.GetTempPath(), "belsafen-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }

    // Writes the files and records them in .launcher/installed.json as an update would.
    Manifest Install(params string[] Names)
    {
        Directory.CreateDirectory(Path.Combine(Dir, ".launcher"));
        Manifest M = new() { Version = "1.0", Exe = "Game.exe" };
        foreach (string Name in Names)
        {
            byte[] Bytes = System.Text.Encoding.UTF8.GetBytes("content of " + Name);
            string Full = Path.Combine(Dir, Name);
            File.WriteAllBytes(Full, Bytes);
            // Each file is recorded as one chunk covering all of its bytes, with the size and
            // write time it has on disk.
            M.Files.Add(new FileEntry
            {
                Path = Name, Size = Bytes.Length, Mtime = File.GetLastWriteTimeUtc(Full).Ticks,
                Chunks = { new Chunk { Hash = Hash.Of(Bytes, 0, Bytes.Length), Size = Bytes.Length } }
            });
        }
        File.WriteAllBytes(Path.Combine(Dir, ".launcher", "installed.json"), Json.Write(M));
        return M;
    }

    [Fact]
    public void UpToDateTrustsRecordedFilesUntilOneIsRewritten()
    {
        Manifest M = Install("Game.exe", "data.pak");
        Updater U = new(Dir, "http://127.0.0.1/");
        Assert.True(U.UpToDate(M));

        // The new text is 27 bytes against the recorded 19 of "content of data.pak", so the size
        // on disk no longer matches.
        File.WriteAllText(Path.Combine(Dir, "data.pak"), "rewritten by something else");
        Assert.False(U.UpToDate(M));
    }

    [Fact]
    public void UninstallRemovesRecordedFilesStateAndEmptyFoldersButKeepsPlayerFiles()
    {
        Install("Game.exe", "data.pak");
        Directory.CreateDirectory(Path.Combine(Dir, "Engine", "Binaries"));
        File.WriteAllText(Path.Combine(Dir, "mymod.txt"), "the player's own file");

        new Updater(Dir, "http://127.0.0.1/").Uninstall();

        // Only mymod.txt may remain, so the recorded files, .launcher and the empty
        // Engine/Binaries tree must all be gone.
        Assert.Equal(new[] { "mymod.txt" }, Directory.GetFileSystemEntries(Dir).Select(Path.GetFileName));
    }
}
