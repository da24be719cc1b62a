/*
 * Keeps string settings in a text file of key=value lines under the per-user local application
 * data folder. Each Get reads the whole file again. Set reads, changes and rewrites the file under
 * one lock, so concurrent writers in this process do not lose each other's keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceHub.Common
{
    // Settings kept as key=value lines, so that they survive a restart.
    public static class AppSetting
    {
        private static readonly object objLock = new object();

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Evritra"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "settings.txt"); }
        }

        public static string Get(string key)
        {
            string value;
            // A missing file or missing key gives null.
            return Read().TryGetValue(key, out value) ? value : null;
        }

        public static void Set(string key, string value)
        {
            lock (objLock)
            {
                // Read takes the same lock again, which lock allows on the thread that already
                // holds it.
                Dictionary<string, string> settings = Read();
                settings[key] = value;

                Directory.CreateDirectory(Folder);
                File.WriteAllLines(FilePath, settings.Select(p => p.Key + "=" + p.Value));
            }
        }

        private static Dictionary<string, string> Read()
        {
            lock (objLock)
            {
                if (!File.Exists(FilePath))
                {
                    return new Dictionary<string, string>();
                }

                // Lines without "=" are skipped, and each line splits at its first "=", so "a=b=c"
                // gives key "a" and value "b=c"; two lines with one key make ToDictionary throw.
                return File.ReadAllLines(FilePath)
                    .Where(line => line.Contains('='))
                    .ToDictionary(line => line.Substring(0, line.IndexOf('=')), line => line.Substring(line.IndexOf('=') + 1));
            }
        }
    }
}
