/*
 * Checks MethodReader against compound files written with OpenMcdf: one from MethodFile, whose XML
 * it must expose through its XmlReader, and one holding only an "Other" storage, which its
 * constructor must reject.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace Brimerel.SiiXcalibur.InstrumentControl.Tests
{
    public class MethodReaderTests
    {
        [Fact]
        public void ReadsTheDataStreamOfTheSiiXcaliburStorage()
        {
            var path = MethodFile.TempPath("reader.meth");
            MethodFile.Write(path, "<Method><Stage Name=\"Run\" Time=\"2.5\" /></Method>");

            using (var reader = new MethodReader(path))
            {
                // The reader is positioned before the root element; MoveToContent moves it there.
                reader.XmlReader.MoveToContent();
                Assert.Equal("Method", reader.XmlReader.Name);
                Assert.True(reader.XmlReader.ReadToDescendant("Stage"));
                Assert.Equal("2.5", reader.XmlReader.GetAttribute("Time"));
            }

            // Disposing releases the file.
            File.Delete(path);
            // The delete succeeding only after the using block ends is what the test relies on.
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void MissingStorageThrows()
        {
            var path = MethodFile.TempPath("nostorage.meth");
            using (var root = OpenMcdf.RootStorage.Create(path))
            {
                root.CreateStorage("Other");
            }

            // Any exception type passes; only the failure of construction is checked.
            Assert.ThrowsAny<System.Exception>(() => new MethodReader(path));
        }
    }
}
