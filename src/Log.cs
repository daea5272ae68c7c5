namespace BelsaFen
{
    using System;
    using System.IO;

    /// <summary>Journal du launcher, écrit dans le sous-dossier logs du dossier du launcher (launcher.log).</summary>
    /// <remarks>
    /// Le launcher fonctionne pendant qu'un joueur joue : s'il plante, il doit l'avoir dit
    /// dans un fichier plutôt que d'avoir disparu en silence. Rotation à 1 Mo :
    /// le fichier courant passe en <c>launcher.1.log</c>, un seul niveau d'historique.
    /// </remarks>
    public static class Log
    {
        /// <summary>
        /// The log lives next to the launcher's own home folder. The field is initialised once, the
        /// first time the class is used, so the path is fixed from then on.
        /// </summary>
        public static readonly string Folder = Path.Combine(App.Home, "logs");
        private static readonly string FilePath = Path.Combine(Folder, "launcher.log");
        /// <summary>
        /// One lock for all writes, so that messages from several threads do not interleave and two
        /// threads cannot run the rotation at the same time. It does not protect against another
        /// process writing the same file.
        /// </summary>
        private static readonly object Lock = new object();

        public static void Info(string Message) => Write("INFO ", Message);

        /// <summary>
        /// Uses the exception's full ToString, which includes the type, message, stack trace and
        /// inner exceptions, so one entry can span several lines.
        /// </summary>
        public static void Error(string Context, Exception E) => Write("ERROR", Context + ": " + E);

        private static void Write(string Level, string Message)
        {
            lock (Lock)
            {
                // Every step inside this block is covered, including directory creation, rotation
                // and appending. A failure only loses that one line, and callers never see an
                // exception.
                try
                {
                    Directory.CreateDirectory(Folder);
                    // Rotation happens only above 1 MiB (1,048,576 bytes) and is checked before
                    // writing. The file can therefore end up slightly larger than that limit by
                    // the size of the last line.
                    if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1024 * 1024)
                    {
                        // The copy overwrites any older backup, so at most two files exist: the
                        // current one plus one backup. If the copy fails, the delete is skipped,
                        // and the current file is kept and keeps growing.
                        File.Copy(FilePath, Path.Combine(Folder, "launcher.1.log"), true);
                        File.Delete(FilePath);
                    }
                    // Uses local time without a time zone, at one-second precision. AppendAllText
                    // creates the file again after a rotation.
                    File.AppendAllText(FilePath,
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {Level} {Message}{Environment.NewLine}");
                }
                catch { /* le journal ne doit jamais planter le launcher */ }
            }
        }
    }
}
