/*
 * Tests the archive helpers against real files in a temporary folder. Scenario archives are
 * written with Scenario.Create and read back with LoadHeaderDirect and LoadCommentDirect. A header
 * entry spoiled in three ways must raise Return.CorruptedData. A folder is zipped, then unpacked
 * to a named folder, to a temp folder and as a single entry stream. xUnit builds a new instance
 * for each test, so each test gets its own folder, made by the constructor and deleted with its
 * contents by Dispose.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Lannoro.Client.Tests
{
    public sealed class ArchiveTests : IDisposable
    {
        /// <summary>
        /// A fresh Guid in the name keeps the folders of separate test instances apart.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lannoro-test-" + Guid.NewGuid());

        public ArchiveTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CreatedArchiveReadsBackItsHeaderAndComment()
        {
            var header = new Lannoro.Scenario.ScenarioHeader { guid = Guid.NewGuid(), revision = 7 };
            string withComment = Path.Combine(folder, "a.scn");
            // Create hands back the open zip writer after writing the header, so an extra
            // Comment.txt entry can be added before disposing closes the archive.
            using (var zip = Scenario.Create(withComment, "script", header))
            {
                zip.PutNextEntry(new ZipEntry("Comment.txt"));
                // 200 copies of å take 400 bytes in UTF-8, so the read-back checks a non-ASCII
                // comment, not just plain text.
                byte[] comment = Encoding.UTF8.GetBytes(new string('å', 200));
                zip.Write(comment, 0, comment.Length);
            }
            string withoutComment = Path.Combine(folder, "b.scn");
            // The empty block adds nothing, giving an archive with no Comment.txt, whose comment
            // must read back as an empty string.
            using (Scenario.Create(withoutComment, "script", header))
            {
            }

            var read = Scenario.LoadHeaderDirect(withComment);

            Assert.Equal(header.guid, read.guid);
            Assert.Equal(7, read.revision);
            Assert.Equal(new string('å', 200), Scenario.LoadCommentDirect(withComment));
            Assert.Equal("", Scenario.LoadCommentDirect(withoutComment));
        }

        [Theory]
        [InlineData("damaged")]
        [InlineData("another key")]
        [InlineData("no header")]
        public void BadHeaderGivesCorruptedData(string fault)
        {
            var header = new Lannoro.Scenario.ScenarioHeader { guid = new Guid("be5eab9c-b762-11df-b57d-01ba95c2a9e6"), revision = 1 };
            var plain = new MemoryStream();
            using (var w = XmlWriter.Create(plain))
                header.asXml(w);
            byte[] entry;
            // Each fault leaves a valid zip but spoils the header entry: plain AES output instead
            // of Crypt's, one inverted byte in Crypt's output, or correct bytes stored under
            // another entry name.
            if (fault == "another key")
            {
                using (var aes = Aes.Create())
                using (var encryptor = aes.CreateEncryptor(new byte[32], new byte[16]))
                    entry = encryptor.TransformFinalBlock(plain.ToArray(), 0, (int)plain.Length);
            }
            else
            {
                var encrypted = new MemoryStream();
                using (var crypt = new Crypt(encrypted, Crypt.Direction.Encrypt))
                {
                    crypt.Write(plain.ToArray(), 0, (int)plain.Length);
                    // FlushFinal is called inside the using block, before disposal, as the
                    // hidden-data test in WhitelistTests also does.
                    crypt.FlushFinal();
                }
                entry = encrypted.ToArray();
                if (fault == "damaged")
                    entry[20] ^= 0xff;
            }
            string file = Path.Combine(folder, "bad.scn");
            using (var zip = Util.CreateZip(file))
            {
                zip.PutNextEntry(new ZipEntry(fault == "no header" ? "other.xml" : Scenario.SimstoreFileName));
                zip.Write(entry, 0, entry.Length);
            }

            Assert.Throws<Return.CorruptedData>(() => Scenario.LoadHeaderDirect(file));
        }

        [Fact]
        public void FolderZipsAndUnzipsToAFolderAndATempFolder()
        {
            string source = Path.Combine(folder, "source");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "sub", "f.txt"), "content");
            string zipFile = Path.Combine(folder, "f.zip");

            Util.ZipFromFolder(zipFile, source);
            string target = Path.Combine(folder, "target");
            Util.UnzipToFolder(zipFile, target);
            // UnzipToTempFolder fills temp through the ref parameter; the empty string is only its
            // starting value.
            string temp = "";
            Util.UnzipToTempFolder(zipFile, ref temp);

            Assert.Equal("content", File.ReadAllText(Path.Combine(target, "sub", "f.txt")));
            Assert.Equal("content", File.ReadAllText(Path.Combine(temp, "sub", "f.txt")));
            using (var zip = Util.GetZip(zipFile))
            using (var reader = new StreamReader(Util.FindZipEntry(zip, "sub/f.txt")))
                Assert.Equal("content", reader.ReadToEnd());
            Util.RemoveTempFolder(temp);
            Assert.False(Directory.Exists(temp));
        }
    }
}
