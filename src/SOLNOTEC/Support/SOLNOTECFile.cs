using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECFile
    {
        public static void EnsureDirectory(string folder)
        {
            Directory.CreateDirectory(folder);
        }

        /* Names of the files in the folder; none when it does not exist. */
        public static List<string> List(string folder, string pattern)
        {
            if (!Directory.Exists(folder))
            {
                return new List<string>();
            }
            return Directory.GetFiles(folder, pattern).Select(Path.GetFileName).ToList();
        }

        public static bool Exists(string folder, string name)
        {
            return File.Exists(Path.Combine(folder, name));
        }

        public static void Delete(string folder, string name)
        {
            File.Delete(Path.Combine(folder, name));
        }

        /* Writes beside the file, then moves it in place, so no reader sees half of it. */
        public static void WriteAtomic(string folder, string name, string text)
        {
            EnsureDirectory(folder);
            var aside = Path.Combine(folder, name + ".tmp");
            File.WriteAllText(aside, text);
            File.Move(aside, Path.Combine(folder, name), true);
        }
    }
}
