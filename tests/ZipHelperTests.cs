namespace ZipHelperWinRT.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading.Tasks;
    using Windows.Storage;
    using Xunit;

    public sealed class ZipHelperTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task ZipDirectoryPacksTheFolderAtEveryDepthOverALargerArchive()
        {
            Write("src/a/one.txt", "one");
            Write("src/b/two.txt", "two");
            Write("src/b/c/three.txt", "three");
            Write("src/top.txt", "top");
            string zipPath = Path.Combine(root, "out.zip");
            using (ZipArchive old = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (Stream stream = old.CreateEntry("old/x.bin", CompressionLevel.NoCompression).Open())
            {
                stream.Write(new byte[4096]);
            }

            await ZipHelper.ZipDirectoryAsync(await StorageFile.GetFileFromPathAsync(zipPath), await StorageFolder.GetFolderFromPathAsync(Path.Combine(root, "src")));

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                var expected = new Dictionary<string, string> { ["top.txt"] = "top", ["a/one.txt"] = "one", ["b/two.txt"] = "two", ["b/c/three.txt"] = "three" };
                Assert.Equal(expected, archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd()));
            }
        }

        [Fact]
        public async Task UnZipFileWritesFilesAndFoldersOverExistingFiles()
        {
            string zipPath = MakeArchive("top.txt", "a/b/c.txt", "d/", "e/f/g.txt");
            Write("dest/a/b/c.txt", "an older and longer text");

            await UnZipAsync(zipPath);

            Assert.Equal(new[] { "a", "a/b", "a/b/c.txt", "d", "e", "e/f", "e/f/g.txt", "top.txt" }, Tree("dest"));
            Assert.Equal("new top.txt", File.ReadAllText(Path.Combine(root, "dest/top.txt")));
            Assert.Equal("new a/b/c.txt", File.ReadAllText(Path.Combine(root, "dest/a/b/c.txt")));
        }

        [Fact]
        public async Task UnZipFileSkipsNamesThatWouldLeaveTheFolder()
        {
            string zipPath = MakeArchive(Path.Combine(root, "rooted.txt"), "../x.txt", "a/../../y.txt", " .. /z.txt", "ok.txt");
            Directory.CreateDirectory(Path.Combine(root, "dest"));

            await UnZipAsync(zipPath);

            Assert.Equal(new[] { "dest", "dest/ok.txt", "in.zip" }, Tree(""));
            Assert.Equal("new ok.txt", File.ReadAllText(Path.Combine(root, "dest/ok.txt")));
        }

        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Makes root/in.zip with the entries named; each file entry holds "new " and its name.
        /// </summary>
        private string MakeArchive(params string[] entryNames)
        {
            string path = Path.Combine(root, "in.zip");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (string name in entryNames)
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                    {
                        writer.Write(name.EndsWith("/") ? "" : "new " + name);
                    }
                }
            }

            return path;
        }

        private async Task UnZipAsync(string zipPath)
        {
            await ZipHelper.UnZipFileAsync(await StorageFile.GetFileFromPathAsync(zipPath), await StorageFolder.GetFolderFromPathAsync(Path.Combine(root, "dest")));
        }

        private string[] Tree(string relativePath)
        {
            string folder = Path.Combine(root, relativePath);
            return Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(folder, p)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }
    }
}
