using System.IO;
using System.Text;
using OpenMcdf;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    /// <summary>
    /// Writes instrument method files the way the data system host stores them: a compound file
    /// whose "SiiXcalibur" storage holds the method XML in its "Data" stream.
    /// </summary>
    internal static class MethodFile
    {
        public static void Write(string path, string xml)
        {
            using (var root = RootStorage.Create(path))
            {
                var storage = root.CreateStorage("SiiXcalibur");
                using (var stream = storage.CreateStream("Data"))
                {
                    var bytes = Encoding.UTF8.GetBytes(xml);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        public static string TempPath(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "SiiXcaliburTests");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }
}
