// Replacement for Mivavia.Workspace: each workspace is a new, uniquely named folder directly inside
// the manager's folder.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Mivavia.Workspace
{
    public class Info
    {
        public string Path { get; }

        /// <summary>
        /// name and uid are the parts the folder's name is made of; path is the folder.
        /// </summary>
        public Info(string name, string path, string uid)
        {
            Path = path;
        }
    }

    public class Manager
    {
        internal string Path { get; }
        private readonly bool housekeeping;
        private readonly List<Info> workspaces = new List<Info>();

        public Manager(string path, bool housekeeping = true)
        {
            Path = path;
            this.housekeeping = housekeeping;
        }

        public Info Create(string name)
        {
            string uid = Guid.NewGuid().ToString("N");
            Info info = new Info(name, System.IO.Path.Combine(Path, name + "-" + uid), uid);
            Directory.CreateDirectory(info.Path);
            workspaces.Add(info);
            return info;
        }

        /// <summary>
        /// A new workspace holding the gzip tar read from the stream, which is closed after;
        /// a stream that is no such archive throws.
        /// </summary>
        public Info CreateAndExtractTgz(string name, Stream stream)
        {
            Info info = Create(name);
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            {
                TarFile.ExtractToDirectory(gzip, info.Path, true);
            }
            return info;
        }

        /// <summary>
        /// Deletes the workspaces this manager made, only when housekeeping is on.
        /// </summary>
        public void Cleanup()
        {
            if (!housekeeping)
            {
                return;
            }
            foreach (Info info in workspaces)
            {
                if (Directory.Exists(info.Path))
                {
                    Directory.Delete(info.Path, true);
                }
            }
            workspaces.Clear();
        }
    }
}
