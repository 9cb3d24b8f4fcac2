// Stand-in for Chilkat's Zip: builds and extracts zip files over System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Chilkat
{
    public class Zip
    {
        private string mZipPath = string.Empty;
        // Entry name in the zip, then the file on disk.
        private List<KeyValuePair<string, string>> mEntries = new List<KeyValuePair<string, string>>();

        public string LastErrorText { get; private set; } = string.Empty;

        public bool NewZip(string zipPath)
        {
            mZipPath = LocalPath(zipPath);
            mEntries.Clear();
            return true;
        }

        /// <summary>
        /// A file path adds that file by its name; a pattern such as logs\*.* adds the matching
        /// files of its folder, and of its subfolders by their relative path when recursing.
        /// </summary>
        public bool AppendFiles(string filePattern, bool recurse)
        {
            string pattern = LocalPath(filePattern);
            string name = Path.GetFileName(pattern);
            if (name.IndexOfAny(new char[] { '*', '?' }) < 0)
            {
                if (!File.Exists(pattern))
                {
                    LastErrorText = "file not found: " + filePattern;
                    return false;
                }
                mEntries.Add(new KeyValuePair<string, string>(name, pattern));
                return true;
            }

            string folder = Path.GetDirectoryName(pattern);
            if (Directory.Exists(folder))
            {
                foreach (string f in Directory.GetFiles(folder, name, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    mEntries.Add(new KeyValuePair<string, string>(f.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'), f));
                }
            }
            return true;
        }

        public bool WriteZip()
        {
            try
            {
                if (File.Exists(mZipPath)) File.Delete(mZipPath);
                using (ZipArchive archive = ZipFile.Open(mZipPath, ZipArchiveMode.Create))
                {
                    foreach (KeyValuePair<string, string> e in mEntries)
                        archive.CreateEntryFromFile(e.Value, e.Key);
                }
                return true;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public void CloseZip()
        {
            mEntries.Clear();
        }

        public bool OpenZip(string zipPath)
        {
            mZipPath = LocalPath(zipPath);
            if (!File.Exists(mZipPath))
            {
                LastErrorText = "zip file not found: " + zipPath;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Extracts every entry under dirPath, replacing files already there; returns the number of
        /// files written, or -1 on failure.
        /// </summary>
        public int Unzip(string dirPath)
        {
            try
            {
                int count = 0;
                string root = LocalPath(dirPath);
                using (ZipArchive archive = ZipFile.OpenRead(mZipPath))
                {
                    foreach (ZipArchiveEntry e in archive.Entries)
                    {
                        string target = Path.Combine(root, e.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        e.ExtractToFile(target, true);
                        count++;
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Callers write Windows paths; both separators are read as this system's.
        /// </summary>
        internal static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }
    }
}
