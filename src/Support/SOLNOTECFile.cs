/*
 * Keeps named text files in folders under one root, mapping each name to
 * "<root>/<folder>/<name>.txt". The root is the SOLNOTEC_ROOT environment variable, read on every
 * call, or else the current directory. A caller makes a folder with EnsureDirectory, then checks,
 * lists, writes or deletes files by name.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Named files "&lt;name&gt;.txt" in folders under one root folder: the setting cRootSetting, or
    /// the current directory.
    /// </summary>
    public static class SOLNOTECFile
    {
        public const string cRootSetting = "SOLNOTEC_ROOT";
        const string cExtension = ".txt";

        static string folderPath(string folder)
        {
            // Read on every call, so a change to the variable takes effect for the next path
            // built.
            string? root = Environment.GetEnvironmentVariable(cRootSetting);
            return Path.Combine(string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root, folder);
        }

        static string filePath(string folder, string name)
        {
            return Path.Combine(folderPath(folder), name + cExtension);
        }

        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folderPath(folder));
        }

        /// <summary>The names of the files that match the pattern, without ".txt".</summary>
        public static List<string> List(string folder, string pattern)
        {
            List<string> names = new List<string>();
            string path = folderPath(folder);
            // A missing folder gives an empty list, not an exception.
            if (!Directory.Exists(path))
                return names;
            foreach (string file in Directory.GetFiles(path, pattern))
            {
                string name = Path.GetFileName(file);
                // Only a trailing ".txt" is cut, e.g. "site.txt" gives "site", while a name
                // without it, such as a leftover "site.txt.tmp", is kept whole.
                names.Add(name.EndsWith(cExtension) ? name.Substring(0, name.Length - cExtension.Length) : name);
            }
            return names;
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(filePath(folder, name));
        }

        /// <summary>Writes a temporary file, then moves it in place.</summary>
        public static void WriteAtomic(string folder, string name, string content)
        {
            string path = filePath(folder, name);
            // The temporary file sits beside the target, and the move with overwrite replaces the
            // target in one step instead of writing into it.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, content);
            File.Move(temporary, path, true);
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(filePath(folder, name));
        }
    }
}
