using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace BelsaFen
{
    /* Self-hosted delta patching.
       The build folder is cut into chunks (content-defined, so one changed byte only changes one chunk),
       the chunks live on disk under their own hash, and a signed JSON manifest lists them per file.
       The launcher diffs the manifest against the local copies and only moves what is missing.
       manifest.json + manifest.sig are what separates this from a plain mirror folder. */

    [DataContract]
    public class Chunk
    {
        [DataMember(Name = "h")] public string Hash;
        [DataMember(Name = "s")] public int Size;            //size once rebuilt, what gets hashed, never changes
        [DataMember(Name = "z", EmitDefaultValue = false)] public int Packed;  //size as stored on disk, optional, 0 = stored raw

        /// <summary>
        /// These are the bytes that are read or downloaded for the chunk. For example, Size 1048576
        /// with Packed 600000 gives 600000, and Packed 0 falls back to Size.
        /// </summary>
        public int Stored => Packed > 0 ? Packed : Size;
    }

    [DataContract]
    public class FileEntry
    {
        [DataMember(Name = "p")] public string Path;         //relative to the game root
        [DataMember(Name = "s")] public long Size;
        /// <summary>
        /// PublishFile never sets this, so with EmitDefaultValue off it is left out of the
        /// manifest.
        /// </summary>
        [DataMember(Name = "t", EmitDefaultValue = false)] public long Mtime;
        [DataMember(Name = "c")] public List<Chunk> Chunks = new List<Chunk>();
    }

    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "version")] public string Version;
        [DataMember(Name = "exe")] public string Exe;
        [DataMember(Name = "notes", EmitDefaultValue = false)] public string Notes;
        [DataMember(Name = "launcherVersion")] public string LauncherVersion; // newest launcher this manifest was cut with
        [DataMember(Name = "launcher")] public FileEntry Launcher;           // the launcher exe itself, replaced by the launcher
        [DataMember(Name = "files")] public List<FileEntry> Files = new List<FileEntry>();
    }

    internal static class Json
    {
        public static T Read<T>(byte[] Bytes)
        {
            using (var S = new MemoryStream(Bytes)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(S);
        }
        public static byte[] Write<T>(T Value)
        {
            using (var S = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(S, Value);
                return S.ToArray();
            }
        }
    }

    // Gear-hash chunker, yields the same cut points for the same contents, that is what makes updates small.
    internal static class Chunker
    {
        /// <summary>
        /// No chunk is shorter than Min, except the last one of a file. No chunk is longer than
        /// Max.
        /// </summary>
        private const int Min = 256 * 1024, Max = 4 * 1024 * 1024;
        private const ulong Mask = (1UL << 20) - 1;  //about 1 MB average
        private static readonly ulong[] Gear = MakeGear();

        /// <summary>
        /// The table is built from fixed constants, so the publisher and every launcher get the
        /// same values. Changing any constant moves every cut point, and every existing chunk stops
        /// matching.
        /// </summary>
        private static ulong[] MakeGear()
        {
            var G = new ulong[256];
            ulong X = 0x50524F544F434F4CUL;
            for (int I = 0; I < 256; I++)
            {
                X += 0x9E3779B97F4A7C15UL;
                ulong Z = X;
                Z = (Z ^ (Z >> 30)) * 0xBF58476D1CE4E5B9UL;
                Z = (Z ^ (Z >> 27)) * 0x94D049BB133111EBUL;
                G[I] = Z ^ (Z >> 31);
            }
            return G;
        }

        // Reads the stream once and hands out views of finished chunks. The buffer is reused, so each chunk must be consumed before the next.
        public static IEnumerable<ArraySegment<byte>> Split(Stream S)
        {
            byte[] Buf = new byte[Max];
            int Len = 0;
            while (true)
            {
                // Fill the window, the gear loop wants the whole 4 MB chunk in memory at once.
                while (Len < Max) { int N = S.Read(Buf, Len, Max - Len); if (N <= 0) break; Len += N; }
                if (Len == 0) yield break;
                // If no boundary is found, the chunk takes everything in the buffer. That is 4 MB,
                // or the tail at end of stream, e.g. a 300 KB file becomes one 300 KB chunk.
                int Cut = Len;
                ulong H = 0;
                // The scan starts at Min with H reset to zero. Because H shifts one bit per byte,
                // its low 20 bits depend only on the last 20 bytes, so the same content cuts at
                // the same place wherever it sits.
                for (int I = Min; I < Len; I++)
                {
                    H = (H << 1) + Gear[Buf[I]];           //unchecked by default, intended overflow
                    if ((H & Mask) == 0) { Cut = I + 1; break; }
                }
                yield return new ArraySegment<byte>(Buf, 0, Cut);
                // Moves the bytes after the cut to the front, and the next pass tops the buffer up
                // behind them.
                Buffer.BlockCopy(Buf, Cut, Buf, 0, Len - Cut);
                Len -= Cut;
            }
        }
    }

    // The manifest is signed with an RSA key, the launcher only has the public half and refuses anything else.
    internal static class Sig
    {
        public const string PublicKey = "<RSAKeyValue><Modulus>5ulrxT1Ek69GRHANpRXP5TcKjlwvxtXXpylWiFvhpJM9URZZwFxnhkAgNJnYW7WhszMn4J9vzPHRTJLvW2cFyU6BVAUyYJCA900SHcCEOjcEUXwBASQE/dJRVN/Tu7QKwtjll73xIPjk7uI+ak1nLhKAppJvJdimwOXtoxASBpkx3Jq0GeKwmFgaeQk4UgofUOknaMKIcS8HczWL0oJ4H240O5ROTaG22BxApzWV//mYcRRlICu8CUh6hxU1IOjm8VAfnw/hX3QN1ZqAi2Zh33c6doHCwxz+A9RHdVS/dMQq8ffElM6Jppy5io4x0BFStoOyhmguUkQsC73wzUFlGpWOs9IG2BcvuSm+9x3VdhT+Nw6l443EHOigPRE0HNP+GIfgs7jVQ+BrFnMxMRCiIyDilngCV4xXyad6b7/9vGWTMn+dHSzhyRYhF6Ix2kMEUyF7sDy68GZwFLqmOK8GJz3+PiM7WyOpvnk3OCPdaEol4kqEjiqi4EmzyHSqNXQd</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public static bool Verify(byte[] Data, byte[] Signature)
        {
            using (var R = new RSACng())
            {
                R.FromXmlString(PublicKey);
                // SHA256 and PKCS#1 must match what Publisher.Run uses in SignData, or every
                // manifest fails to verify.
                return R.VerifyData(Data, Signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }

    internal static class Hash
    {
        public static string Of(byte[] B, int Off, int Len)
        {
            // Lowercase hex. The chunk path uses the first two characters as a folder name, so the
            // case has to stay the same on both sides.
            using (var S = SHA256.Create()) return Hex(S.ComputeHash(B, Off, Len));
        }
        private static string Hex(byte[] B)
        {
            var Sb = new StringBuilder(B.Length * 2);
            foreach (byte X in B) Sb.Append(X.ToString("x2"));
            return Sb.ToString();
        }
    }

    // Publisher side. From a build folder, emit the manifest, the chunk store and sign it.
    internal static class Publisher
    {
        // Kept out of every build, the game writes its saves inside the install.
        private static bool Excluded(string Rel) => Rel.Split('/').Any(P => P.Equals("Saved", StringComparison.OrdinalIgnoreCase)) || Rel.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) || (!Rel.Contains('/') && Rel.StartsWith("Manifest_", StringComparison.OrdinalIgnoreCase));

        public static void KeyGen(string PrivatePath)
        {
            using (var R = new RSACng(3072))
            {
                // The full key pair, private part included, is written as XML to PrivatePath.
                File.WriteAllText(PrivatePath, R.ToXmlString(true));
                Console.WriteLine(R.ToXmlString(false));  //paste into Sig.PublicKey
            }
        }

        public static void Run(string BuildDir, string OutDir, string Version, string KeyFile, string NotesFile)
        {
            // With the trailing separator removed, Substring(BuildDir.Length + 1) cuts exactly one
            // separator off each path.
            BuildDir = Path.GetFullPath(BuildDir).TrimEnd('\\', '/');
            string[] Exes = Directory.GetFiles(BuildDir, "*.exe");
            if (Exes.Length != 1) throw new Exception("Expected one game exe at the build root, found: " + string.Join(", ", Exes.Select(Path.GetFileName)) + " (stale exe from an older build?)");
            var M = new Manifest { Version = Version, Exe = Path.GetFileName(Exes[0]), LauncherVersion = App.Version };
            // A second copy of the game binaries below the root means the packager dragged them in.
            var Stray = Directory.GetFiles(BuildDir, "*.exe", SearchOption.AllDirectories).Where(F => F.Contains("\\Binaries\\Win64\\") && !Path.GetFileName(F).StartsWith(Path.GetFileNameWithoutExtension(M.Exe), StringComparison.OrdinalIgnoreCase) && !F.Contains("\\Engine\\")).ToList();
            if (Stray.Count > 0) throw new Exception("Stale game exe in the build: " + string.Join(", ", Stray));
            if (NotesFile != null) M.Notes = File.ReadAllText(NotesFile);
            var Added = new List<string>();
            long TotalBytes = 0;
            // An ordinal sort keeps the file order, and so the signed bytes, the same on every
            // machine and culture.
            foreach (string F in Directory.EnumerateFiles(BuildDir, "*", SearchOption.AllDirectories).OrderBy(F => F, StringComparer.Ordinal))
            {
                string Rel = F.Substring(BuildDir.Length + 1).Replace('\\', '/');
                if (Excluded(Rel)) continue;
                M.Files.Add(PublishFile(F, Rel, OutDir, Added));
                TotalBytes += M.Files[M.Files.Count - 1].Size;
                Console.WriteLine(Rel + "  " + M.Files[M.Files.Count - 1].Chunks.Count + " chunks");
            }
            // The launcher's chunks go into the same store and the same Added list, so chunks it
            // shares with the game are uploaded once.
            M.Launcher = PublishFile(Process.GetCurrentProcess().MainModule.FileName, "BelsaFen.exe", OutDir, Added);
            File.Copy(Process.GetCurrentProcess().MainModule.FileName, Path.Combine(OutDir, "BelsaFen.exe"), true);  //what users download on first install
            byte[] Bytes = Json.Write(M);
            using (var R = new RSACng())
            {
                R.FromXmlString(File.ReadAllText(KeyFile));
                // The signature covers these exact bytes. manifest.json has to be written from
                // Bytes, not serialized again.
                File.WriteAllBytes(Path.Combine(OutDir, "manifest.sig"), R.SignData(Bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
            File.WriteAllBytes(Path.Combine(OutDir, "manifest.json"), Bytes);
            File.WriteAllLines(Path.Combine(OutDir, "new_chunks.txt"), Added);  //what to upload, the other chunks are already there
            // This counts the stored, possibly deflated, sizes, while TotalBytes counts raw file
            // sizes.
            long NewBytes = Added.Sum(A => new FileInfo(Path.Combine(OutDir, A)).Length);
            Console.WriteLine(M.Files.Count + " files, " + (TotalBytes >> 20) + " MB. New chunks: " + Added.Count + " (" + (NewBytes >> 20) + " MB to upload).");
        }

        private static FileEntry PublishFile(string Full, string Rel, string OutDir, List<string> Added)
        {
            var Entry = new FileEntry { Path = Rel };
            using (var S = File.OpenRead(Full))
            {
                Entry.Size = S.Length;
                foreach (ArraySegment<byte> Seg in Chunker.Split(S))
                {
                    // The hash is taken over the raw bytes, so a chunk's name doesn't depend on
                    // whether it is stored deflated.
                    var C = new Chunk { Hash = Hash.Of(Seg.Array, 0, Seg.Count), Size = Seg.Count };
                    string ChunkRel = "chunks/" + C.Hash.Substring(0, 2) + "/" + C.Hash;
                    string Out = Path.Combine(OutDir, ChunkRel);
                    byte[] Deflated = Deflate(Seg);
                    // For example, a 1000000 byte chunk is stored deflated only if it shrinks
                    // below 950000 bytes.
                    if (Deflated.Length < Seg.Count * 0.95) C.Packed = Deflated.Length;  //keep only when it actually pays
                    if (!File.Exists(Out))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Out));
                        if (C.Packed > 0) File.WriteAllBytes(Out, Deflated);
                        else using (var O = File.Create(Out)) O.Write(Seg.Array, 0, Seg.Count);
                        Added.Add(ChunkRel);
                    }
                    Entry.Chunks.Add(C);
                }
            }
            return Entry;
        }

        private static byte[] Deflate(ArraySegment<byte> Seg)
        {
            using (var O = new MemoryStream())
            {
                // Disposing the DeflateStream flushes the final block. leaveOpen keeps O usable
                // for ToArray after that.
                using (var D = new DeflateStream(O, CompressionLevel.Optimal, true))
                    D.Write(Seg.Array, 0, Seg.Count);
                return O.ToArray();
            }
        }
    }
}
