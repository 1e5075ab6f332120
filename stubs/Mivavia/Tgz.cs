// Replacement for Mivavia.Archive: gzip tar archives, made with .NET's System.Formats.Tar.
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Mivavia.Archive
{
    public static class Tgz
    {
        /// <summary>
        /// Writes a gzip tar at target with one entry a pair: the entry's name, then the file it holds.
        /// </summary>
        public static void Compress(string target, Dictionary<string, string> files)
        {
            using (FileStream output = File.Create(target))
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            using (var tar = new TarWriter(gzip))
            {
                foreach (KeyValuePair<string, string> file in files)
                {
                    tar.WriteEntry(file.Value, file.Key);
                }
            }
        }
    }
}
