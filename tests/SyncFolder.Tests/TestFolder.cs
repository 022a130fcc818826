using System;
using System.IO;
using System.Linq;

namespace SyncFolder.Tests
{
    /// <summary>
    /// A temporary folder tree for a test, written from and read back to "relative/path=content" pairs.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "syncfolder-tree-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        public string this[string relative] => System.IO.Path.Combine(Path, relative);

        public string Sub(string name) => Directory.CreateDirectory(this[name]).FullName;

        /// <summary>Writes each "path=content" file below folder, with a last write time of minutesAgo.</summary>
        public static void Write(string folder, double minutesAgo, params string[] files)
        {
            foreach (var file in files)
            {
                var parts = file.Split('=');
                var path = System.IO.Path.Combine(folder, parts[0]);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, parts[1]);
                File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
            }
        }

        /// <summary>Every file below folder as "path=content", sorted.</summary>
        public static string[] Read(string folder)
        {
            return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => f.Substring(folder.Length + 1) + "=" + File.ReadAllText(f)).ToArray();
        }

        public static void Delete(string folder)
        {
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        public void Dispose() => Delete(Path);
    }
}
