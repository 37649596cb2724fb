/*
 * Tests UpdateEngine against a loopback server that serves a manifest and its files into a fresh
 * temporary folder, which Dispose deletes together with the server. The tests check the counts,
 * progress phases and file contents of a full update and of a repeat run. They also check that a
 * download with the wrong hash leaves the old file in place, and that PatchManifest rejects bad
 * paths and lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdaterCore.Tests
{
    public sealed class UpdateEngineTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("updater").FullName;
        private readonly LoopbackServer server = new LoopbackServer();

        private sealed class Recorder : IProgress<UpdateProgress>
        {
            /// <summary>
            /// Guarded by a lock so that reports arriving at the same time cannot corrupt the list.
            /// </summary>
            public readonly List<UpdateProgress> Reports = new List<UpdateProgress>();
            public void Report(UpdateProgress value) { lock (Reports) Reports.Add(value); }
        }

        private static string Line(string path, string content)
        {
            // Produces one manifest line: length, upper-case hex SHA-256 of the UTF-8 content, and
            // path, separated by tabs; length counts characters, which equals bytes for the ASCII
            // contents used here.
            return content.Length + "\t" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))) + "\t" + path + "\n";
        }

        private string Local(string path) { return Path.Combine(folder, path); }

        public void Dispose() { server.Dispose(); Directory.Delete(folder, true); }

        [Fact]
        public async Task UpdateBringsTheFolderInLine()
        {
            var files = new Dictionary<string, string> { { "system/new file.txt", "new" }, { "data/changed.bin", "fresh bytes" }, { "same.txt", "same" } };
            // The leading empty line checks that a blank line in the manifest is tolerated.
            server.Serve("/manifest.txt", "\n" + string.Concat(files.Select(f => Line(f.Key, f.Value))));
            foreach (var file in files) server.Serve("/" + file.Key, file.Value);
            Directory.CreateDirectory(Local("data"));
            File.WriteAllText(Local("data/changed.bin"), "stale bytes");
            File.WriteAllText(Local("same.txt"), "same");
            var engine = new UpdateEngine(folder, server.Address, 5000, true);
            var progress = new Recorder();

            var result = await engine.UpdateAsync(progress, CancellationToken.None);

            // same.txt already matches, so 1 file is cached and 2 are downloaded: changed.bin has
            // stale content and the new file is missing.
            Assert.Equal(new[] { 3, 2, 1, 2 }, new[] { result.TotalFiles, result.NeededFiles, result.CachedFiles, result.DownloadedFiles });
            // 14 bytes are "new" (3) plus "fresh bytes" (11); the cached file is not counted.
            Assert.Equal(14, result.NeededBytes);
            Assert.True(result.Ready);
            foreach (var file in files) Assert.Equal(file.Value, File.ReadAllText(Local(file.Key)));
            Assert.Equal(new[] { "Проверка файлов", "Загрузка", "Готово" }, progress.Reports.Select(p => p.Phase).Distinct());
            var last = progress.Reports.Last(p => p.Phase == "Загрузка");
            Assert.Equal(new long[] { 2, 2, 14, 14 }, new[] { last.FilesDone, last.TotalFiles, last.BytesDone, last.BytesTotal });
            Assert.Equal(1, last.TotalFraction);

            var again = await engine.UpdateAsync(null, CancellationToken.None);
            // The second run finds all three files in place and downloads nothing; it also accepts
            // a null progress.
            Assert.Equal(new[] { 0, 3, 0 }, new[] { again.NeededFiles, again.CachedFiles, again.DownloadedFiles });
            Assert.True(again.Ready);
        }

        [Fact]
        public async Task ServedFileWithOtherHashLeavesTheOldFile()
        {
            server.Serve("/manifest.txt", Line("game.dat", "good"));
            server.Serve("/game.dat", "evil");
            File.WriteAllText(Local("game.dat"), "old");
            await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateEngine(folder, server.Address, 5000, true).UpdateAsync(null, CancellationToken.None));
            Assert.Equal("old", File.ReadAllText(Local("game.dat")));
            // No extra file is left in the folder's top level after the rejected download.
            Assert.Single(Directory.GetFiles(folder));
        }

        [Fact]
        public void ManifestRefusesUnsafePathsAndBadLines()
        {
            // Rejected in turn: a path climbing out of the folder, a rooted path, two paths that
            // differ only in case, and a hash that is not hex.
            Assert.Throws<InvalidDataException>(() => PatchManifest.Parse(Line("system/../../evil.exe", "x")));
            Assert.Throws<InvalidDataException>(() => PatchManifest.Parse(Line("/etc/passwd", "x")));
            Assert.Throws<InvalidDataException>(() => PatchManifest.Parse(Line("a.txt", "x") + Line("A.TXT", "y")));
            Assert.Throws<InvalidDataException>(() => PatchManifest.Parse(Line("a.txt", "x") + "12\tnot-a-hash\tb.txt\n"));
        }
    }
}
