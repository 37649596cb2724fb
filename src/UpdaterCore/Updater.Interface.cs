/*
 * Two plain data holders with settable properties and no logic: one summarises an update run
 * (manifest, file counts, needed byte count and a readiness flag), the other carries a progress
 * snapshot with a phase, a path, counts, byte totals and fractions for the whole job and the
 * current file.
 */
namespace UpdaterCore
{
    public sealed class UpdateResult
    {
        public PatchManifest Manifest { get; set; }
        public int TotalFiles { get; set; }
        public int NeededFiles { get; set; }
        public int DownloadedFiles { get; set; }
        public int CachedFiles { get; set; }
        public long NeededBytes { get; set; }
        public bool Ready { get; set; }
    }

    public sealed class UpdateProgress
    {
        public string Phase { get; set; }
        public string Path { get; set; }
        public int FilesDone { get; set; }
        public int TotalFiles { get; set; }
        public long BytesDone { get; set; }
        public long BytesTotal { get; set; }
        public long FileBytesDone { get; set; }
        public long FileBytesTotal { get; set; }
        public double TotalFraction { get; set; }
        public double FileFraction { get; set; }
    }
}
