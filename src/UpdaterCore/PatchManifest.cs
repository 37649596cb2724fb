namespace UpdaterCore
{
    /// <summary>
    /// The game's files as the update source lists them: one line a file, size, SHA-256 in hex and
    /// the path relative to the game folder with '/', separated by tabs. Blank lines are skipped.
    /// </summary>
    public sealed class PatchManifest
    {
        public sealed class Entry
        {
            public long Size { get; internal set; }
            public string Sha256 { get; internal set; }
            public string Path { get; internal set; }
        }

        private readonly System.Collections.Generic.List<Entry> files = new System.Collections.Generic.List<Entry>();
        public System.Collections.Generic.IReadOnlyList<Entry> Files { get { return files; } }

        /// <summary>
        /// Any bad line rejects the whole manifest, so a partial list never reaches the engine.
        /// </summary>
        public static PatchManifest Parse(string text)
        {
            var manifest = new PatchManifest();
            // The game runs on Windows, whose paths ignore case, so "Data/A" repeats "data/a".
            var paths = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            int number = 0;
            foreach (var line in (text ?? "").Split('\n'))
            {
                number++;
                if (string.IsNullOrWhiteSpace(line)) continue;
                var fields = line.TrimEnd('\r').Split('\t');
                long size;
                if (fields.Length != 3 || !long.TryParse(fields[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out size)
                    || !System.Text.RegularExpressions.Regex.IsMatch(fields[1], "^[0-9a-fA-F]{64}$") || fields[2].Length == 0)
                    throw new System.IO.InvalidDataException("Неверная строка " + number + " в списке файлов обновления.");
                string path = fields[2];
                // Both separators are split, because Windows reads '\' as one too.
                if (path[0] == '\\' || System.IO.Path.IsPathRooted(path) || System.Array.IndexOf(path.Split('/', '\\'), "..") >= 0)
                    throw new System.IO.InvalidDataException("Недопустимый путь в списке файлов обновления: " + path);
                if (!paths.Add(path)) throw new System.IO.InvalidDataException("Файл указан дважды в списке файлов обновления: " + path);
                manifest.files.Add(new Entry { Size = size, Sha256 = fields[1].ToLowerInvariant(), Path = path });
            }
            return manifest;
        }
    }
}
