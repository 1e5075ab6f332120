using System;
using System.Diagnostics;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KubeOps.Tests
{
    /// <summary>
    /// A KUBEOPSROOT whose config.yaml points at a copy of stubs/hub, and an empty working folder;
    /// runs the built sina and the plug-in's example host in them as a user does.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "sina-test-" + Guid.NewGuid().ToString("N"));
        public string Root => Path.Combine(Folder, "root");
        public string Hub => Path.Combine(Folder, "hub");
        public string Work => Path.Combine(Folder, "work");

        public Sandbox()
        {
            Directory.CreateDirectory(Path.Combine(Root, "sina"));
            Directory.CreateDirectory(Work);
            Directory.CreateDirectory(Hub);
            foreach (string file in Directory.GetFiles(Path.Combine(RepositoryFolder, "stubs", "hub")))
                File.Copy(file, Path.Combine(Hub, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(Root, "sina", "config.yaml"),
                "apiversion: mivavia/sina/config/v2\nspec:\n  hub: file://" + Hub + "\n  plugins: " + Path.Combine(Root, "plugins") +
                "\n  housekeeping: true\n  logging: info\n");
        }

        public static string RepositoryFolder
        {
            get
            {
                string folder = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(folder, "stubs", "hub")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public (int Code, string Output) Sina(params string[] args) => Run("sina.dll", null, args);

        public (int Code, string Output) Host(params string[] args) => Run("PluginHost.dll", null, args);

        /// <summary>
        /// Runs a program of the test's output folder in the working folder; path, when given, is the
        /// PATH it gets.
        /// </summary>
        public (int Code, string Output) Run(string program, string path, params string[] args)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Work, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
            foreach (string arg in args)
                startInfo.ArgumentList.Add(arg);
            startInfo.Environment["KUBEOPSROOT"] = Root;
            if (path != null)
                startInfo.Environment["PATH"] = path;
            using Process process = Process.Start(startInfo);
            Task<string> error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>
        /// sina create and sina build in the working folder, with the package's version set.
        /// </summary>
        public void BuildPackage(string version = "0.1.0")
        {
            if (!File.Exists(Path.Combine(Work, "package.yaml")))
                Sina("create");
            string package = File.ReadAllText(Path.Combine(Work, "package.yaml"));
            File.WriteAllText(Path.Combine(Work, "package.yaml"),
                System.Text.RegularExpressions.Regex.Replace(package, "(?m)^version: .*", "version: " + version));
            Assert.Contains("Package build was successful.", Sina("build").Output);
        }

        public void Write(string name, string text) => File.WriteAllText(Path.Combine(Work, name), text);

        /// <summary>
        /// Writes a package file by hand: a gzip tar with one entry a pair of name and text.
        /// </summary>
        public static void Pack(string target, params (string Name, string Text)[] files)
        {
            using var tar = new TarWriter(new GZipStream(File.Create(target), CompressionLevel.Optimal));
            foreach ((string name, string text) in files)
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)) });
        }

        /// <summary>
        /// The text of an entry of a package file, or null when it holds no such entry.
        /// </summary>
        public static string ReadFromPackage(string package, string name)
        {
            using var tar = new TarReader(new GZipStream(File.OpenRead(package), CompressionMode.Decompress));
            for (TarEntry entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                if (entry.Name == name)
                    return new StreamReader(entry.DataStream).ReadToEnd();
            return null;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
