using System;
using System.IO;
using CymeVio;
using Xunit;

// The tests share Config and the library's named mutexes: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // A temp copy of the shipped Data folder that Config points at while a test runs.
    public sealed class DataFolder : IDisposable
    {
        public readonly string Path;

        public DataFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cymevio-" + Guid.NewGuid().ToString("N"));
            Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data"), Path);
            Config.DataFolder = Path;
        }

        public string File(string name)
        {
            return System.IO.Path.Combine(Path, name);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                System.IO.File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, System.IO.Path.Combine(to, System.IO.Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            Config.DataFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
