namespace UpdaterCore
{
    /// <summary>
    /// Brings the game folder in line with the update source: reads manifest.txt, checks every file
    /// by size and SHA-256, and downloads the ones that differ.
    /// </summary>
    public sealed class UpdateEngine
    {
        private const int MaxManifestBytes = 16 * 1024 * 1024;
        private readonly string gameDirectory;
        private readonly System.Uri source;
        private readonly int timeoutMs;
        public UpdateEngine(string gameDirectory) : this(gameDirectory, new System.Uri("https://panel.status-portal.example/patch/"), 12000, false) { }
        internal UpdateEngine(string gameDirectory, System.Uri source, int timeoutMs, bool testLoopback)
        {
            // The same rules as the online source: production only https to the fixed host on the
            // default port, test mode only http to loopback, no user info in either.
            if (source == null || !source.IsAbsoluteUri || source.UserInfo.Length != 0
                || (!testLoopback && (source.Scheme != "https" || source.Host != "panel.status-portal.example" || !source.IsDefaultPort))
                || (testLoopback && (!source.IsLoopback || source.Scheme != "http")))
                throw new System.ArgumentException("Invalid update source.");
            if (timeoutMs < 50 || timeoutMs > 15000) throw new System.ArgumentOutOfRangeException("timeoutMs");
            this.gameDirectory = gameDirectory; this.source = source; this.timeoutMs = timeoutMs;
        }

        public System.Threading.Tasks.Task<UpdateResult> UpdateAsync(System.IProgress<UpdateProgress> progress, System.Threading.CancellationToken token)
        {
            // The work blocks on HttpWebRequest and file I/O, so it runs on the thread pool.
            return System.Threading.Tasks.Task.Run(() =>
            {
                try { return Update(progress, token); }
                // An aborted request fails with WebException or IOException. The caller gets the
                // cancellation instead.
                catch (System.Exception e) when (token.IsCancellationRequested && !(e is System.OperationCanceledException))
                {
                    throw new System.OperationCanceledException(token);
                }
            }, token);
        }

        private UpdateResult Update(System.IProgress<UpdateProgress> progress, System.Threading.CancellationToken token)
        {
            var text = new System.IO.MemoryStream();
            Download(new System.Uri(source, "manifest.txt"), text, MaxManifestBytes, delegate { }, token);
            var manifest = PatchManifest.Parse(new System.Text.UTF8Encoding(false, true).GetString(text.ToArray()));
            var result = new UpdateResult { Manifest = manifest, TotalFiles = manifest.Files.Count };
            var needed = new System.Collections.Generic.List<PatchManifest.Entry>();
            long allBytes = 0, checkedBytes = 0; int checkedFiles = 0;
            foreach (var file in manifest.Files) allBytes += file.Size;
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                if (!Current(file)) { needed.Add(file); result.NeededBytes += file.Size; }
                checkedBytes += file.Size;
                Report(progress, "Проверка файлов", file.Path, ++checkedFiles, manifest.Files.Count, checkedBytes, allBytes, file.Size, file.Size);
            }
            result.NeededFiles = needed.Count;
            result.CachedFiles = manifest.Files.Count - needed.Count;
            long doneBytes = 0;
            foreach (var file in needed)
            {
                string target = LocalPath(file), temporary = target + ".part";
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                long fileBytes = 0;
                try
                {
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        using (var stream = new System.IO.FileStream(temporary, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            Download(new System.Uri(source, string.Join("/", System.Array.ConvertAll(file.Path.Split('/'), System.Uri.EscapeDataString))), stream, file.Size, (buffer, count) =>
                            {
                                sha.TransformBlock(buffer, 0, count, null, 0);
                                fileBytes += count; doneBytes += count;
                                Report(progress, "Загрузка", file.Path, result.DownloadedFiles, needed.Count, doneBytes, result.NeededBytes, fileBytes, file.Size);
                            }, token);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // The old file is replaced only after the new one has the manifest's size
                        // and hash, so a bad download leaves it as it was.
                        if (fileBytes != file.Size || Hex(sha.Hash) != file.Sha256)
                            throw new System.IO.InvalidDataException("Загруженный файл не совпадает со списком обновления: " + file.Path);
                    }
                    if (System.IO.File.Exists(target)) System.IO.File.Replace(temporary, target, null);
                    else System.IO.File.Move(temporary, target);
                }
                finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
                result.DownloadedFiles++;
                Report(progress, "Загрузка", file.Path, result.DownloadedFiles, needed.Count, doneBytes, result.NeededBytes, fileBytes, file.Size);
            }
            result.Ready = result.DownloadedFiles == result.NeededFiles;
            Report(progress, "Готово", null, manifest.Files.Count, manifest.Files.Count, allBytes, allBytes, 0, 0);
            return result;
        }

        private string LocalPath(PatchManifest.Entry file)
        {
            return System.IO.Path.Combine(gameDirectory, file.Path.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// The hash is read only when the size already matches.
        /// </summary>
        private bool Current(PatchManifest.Entry file)
        {
            var info = new System.IO.FileInfo(LocalPath(file));
            if (!info.Exists || info.Length != file.Size) return false;
            using (var stream = info.OpenRead())
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return Hex(sha.ComputeHash(stream)) == file.Sha256;
        }

        private static string Hex(byte[] hash)
        {
            return System.BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Copies one answer of the source into target, refusing more than limit bytes. received
        /// sees each block as it arrives.
        /// </summary>
        private void Download(System.Uri address, System.IO.Stream target, long limit, System.Action<byte[], int> received, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address);
            request.Method = "GET"; request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
            request.Credentials = null; request.PreAuthenticate = false; request.CookieContainer = null;
            request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // Abort unblocks GetResponse and Read when the caller cancels.
            using (token.Register(() => request.Abort()))
            using (var response = Respond(request))
            using (var stream = response.GetResponseStream())
            {
                var buffer = new byte[65536]; int count; long total = 0;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    if ((total += count) > limit) throw new System.IO.InvalidDataException("Ответ источника обновления больше ожидаемого: " + address.AbsolutePath);
                    target.Write(buffer, 0, count);
                    received(buffer, count);
                }
                token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// An error status is a bad answer of the source, whether GetResponse throws it or returns
        /// it.
        /// </summary>
        private static System.Net.HttpWebResponse Respond(System.Net.HttpWebRequest request)
        {
            System.Net.HttpWebResponse response;
            try { response = (System.Net.HttpWebResponse)request.GetResponse(); }
            catch (System.Net.WebException e) when (e.Response != null) { response = (System.Net.HttpWebResponse)e.Response; }
            if (response.StatusCode == System.Net.HttpStatusCode.OK) return response;
            response.Dispose();
            throw new System.IO.InvalidDataException("Источник обновления недоступен: " + request.RequestUri.AbsolutePath);
        }

        private static void Report(System.IProgress<UpdateProgress> progress, string phase, string path, int filesDone, int totalFiles, long bytesDone, long bytesTotal, long fileBytesDone, long fileBytesTotal)
        {
            if (progress == null) return;
            // An empty total counts as complete, so the bars never divide by zero.
            progress.Report(new UpdateProgress
            {
                Phase = phase, Path = path, FilesDone = filesDone, TotalFiles = totalFiles, BytesDone = bytesDone, BytesTotal = bytesTotal,
                FileBytesDone = fileBytesDone, FileBytesTotal = fileBytesTotal,
                TotalFraction = bytesTotal <= 0 ? 1 : (double)bytesDone / bytesTotal, FileFraction = fileBytesTotal <= 0 ? 1 : (double)fileBytesDone / fileBytesTotal
            });
        }
    }
}
