/*
 * Reads and writes project JSON in a data folder. Normally this is Application.persistentDataPath;
 * when a "-verify…" argument is present it is a UserData subfolder of the folder given after it.
 * Save writes the whole file to "<target>.tmp" first. It then swaps the file in with File.Replace,
 * which keeps the previous version as "<target>.bak", or moves it into place when no target exists
 * yet. LoadRecovery reads the file and falls back to that ".bak" copy. Every method treats a null
 * or whitespace path as the default file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>Application-private JSON storage with an atomic replacement path.</summary>
    public static class ProjectStorage
    {
        public const string DefaultFileName = "subwoofer-project.json";

        public static string DataDirectory
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                // The loop stops one short of the end so that args[i + 1] always exists; the first
                // matching flag wins.
                for (int i = 0; i < args.Length - 1; i++)
                    if (args[i].StartsWith("-verify", StringComparison.Ordinal))
                        return Path.Combine(Path.GetFullPath(args[i + 1]), "UserData");
                return Application.persistentDataPath;
            }
        }

        public static string DefaultPath => Path.Combine(DataDirectory, DefaultFileName);

        public static string Save(SubwooferProjectFile project, string path = null)
        {
            string target = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
            string directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            string json = project.ToJson();
            string temporary = target + ".tmp";
            // An earlier leftover .tmp file is overwritten here. If writing fails, the existing
            // target is not touched.
            File.WriteAllText(temporary, json);
            // File.Replace consumes the .tmp file and keeps the old target as .bak, overwriting
            // any earlier backup.
            if (File.Exists(target)) File.Replace(temporary, target, target + ".bak");
            else File.Move(temporary, target);
            return target;
        }

        public static SubwooferProjectFile Load(string path = null)
        {
            // Read and parse errors propagate to the caller; LoadRecovery relies on this to decide
            // whether to try the backup.
            return SubwooferProjectFile.FromJson(File.ReadAllText(string.IsNullOrWhiteSpace(path) ? DefaultPath : path));
        }

        public static bool Exists(string path = null) => File.Exists(string.IsNullOrWhiteSpace(path) ? DefaultPath : path);

        /// <summary>
        /// The subfolders of a folder, as full paths sorted by name, for the project picker. A
        /// file path lists the folder that holds the file. A missing folder throws, and the picker
        /// shows the message.
        /// </summary>
        public static List<string> GetKnownDirectories(string directory)
        {
            // When given a file path, the folder that holds the file is listed instead.
            if (File.Exists(directory)) directory = Path.GetDirectoryName(directory);
            // Folders are sorted by their last name segment, ignoring case.
            return Directory.GetDirectories(directory).OrderBy(path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Loads an unsaved edit session, falling back to the preceding verified backup.</summary>
        public static SubwooferProjectFile LoadRecovery(string path, out string recoveredFrom)
        {
            // recoveredFrom reports which file actually supplied the project.
            try { var project = Load(path); recoveredFrom = path; return project; }
            catch (Exception primary)
            {
                try { var backup = Load(path + ".bak"); recoveredFrom = path + ".bak"; return backup; }
                catch (Exception secondary)
                {
                    // Both failure messages are combined, and the primary exception is kept as the
                    // inner exception.
                    throw new IOException("Neither the recovery file nor its backup could be read. " + primary.Message + " Backup: " + secondary.Message, primary);
                }
            }
        }
    }
}
