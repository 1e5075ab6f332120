// Replacement for the hub client KubeOps.HubLib. The package hub can't be reached from here, so the
// hub is a folder on this machine, named by a file:// URI (spec.hub in config.yaml): it holds
// dispatcher.yaml, users.yaml and the packages at <hub>/<owner>/<name>_<version>.sina, where <hub>
// is "public" or a private hub's name. Failures carry the texts of the hub's web answers.
using System;
using System.Formats.Tar;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using ConsoleTables;
using KubeOps.HubLib.JsonWebToken;
using KubeOps.SinaLib;
using Mivavia.Fio;
using File = System.IO.File;

namespace KubeOps.HubLib
{
    public interface IHubLib
    {
        ITree GetDispatcherResponse(Uri uri, string apiVersion, string session, string appVersion);
        void Login(Uri uri, string apiVersion, string user, string password, string sinaPath);
        void Pull(Uri uri, string apiVersion, string hub, string owner, string fileName, string version, string authenticationPath, string destination);
        void Push(Uri uri, string apiVersion, string hub, string packagePath, string authenticationPath);
        void Search(Uri uri, string apiVersion, string hub, string sinaPath, string filter);
    }

    public class HubLib : IHubLib
    {
        private const string Unauthorized = "The remote server returned an error: (401) Unauthorized.";

        /// <summary>
        /// The dispatcher's answer: the registries of the hub.
        /// </summary>
        public ITree GetDispatcherResponse(Uri uri, string apiVersion, string session, string appVersion)
        {
            return ReadYaml(Path.Combine(HubFolder(uri), "dispatcher.yaml"));
        }

        /// <summary>
        /// Checks the user's password in users.yaml and stores a token naming the user in
        /// &lt;sinaPath&gt;/authentication.yaml.
        /// </summary>
        public void Login(Uri uri, string apiVersion, string user, string password, string sinaPath)
        {
            ITree users = ReadYaml(Path.Combine(HubFolder(uri), "users.yaml"));
            if (string.IsNullOrEmpty(user) || password == null || (string) users.GetElement("users." + user + ".password") != password)
            {
                throw new AppException(401, Unauthorized);
            }
            var token = new JwtSecurityToken(claims: new[] { new Claim(JsonWebTokenHelper.UserNameClaim, user) });
            IFile authentication = new Mivavia.Fio.File();
            authentication.Tree.SetElement("authentication", new JwtSecurityTokenHandler().WriteToken(token));
            authentication.Writer.Write(Path.Combine(sinaPath, "authentication.yaml"));
        }

        /// <summary>
        /// Copies &lt;hub&gt;/&lt;owner&gt;/&lt;fileName&gt; to destination, or into it when it is a folder.
        /// </summary>
        public void Pull(Uri uri, string apiVersion, string hub, string owner, string fileName, string version, string authenticationPath, string destination)
        {
            string hubPath = Path.Combine(HubFolder(uri), hub);
            if (hub != "public" && !File.Exists(authenticationPath))
            {
                throw new Exception(Unauthorized);
            }
            if (!Directory.Exists(hubPath))
            {
                throw new Exception("The remote server returned an error: (406) Not Acceptable.");
            }
            string source = Path.Combine(hubPath, owner, fileName);
            if (!File.Exists(source))
            {
                throw new Exception("The remote server returned an error: (404) Not Found.");
            }
            string target = Directory.Exists(destination) ? Path.Combine(destination, fileName) : destination;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Stores the package as &lt;hub&gt;/&lt;user of the token&gt;/&lt;name&gt;_&lt;version&gt;.sina, with the
        /// name and version of the package.yaml inside it.
        /// </summary>
        public void Push(Uri uri, string apiVersion, string hub, string packagePath, string authenticationPath)
        {
            string hubFolder = HubFolder(uri);
            if (!File.Exists(authenticationPath))
            {
                throw new Exception(Unauthorized);
            }
            string user = new JsonWebTokenHelper().ParseToken(ReadYaml(authenticationPath).GetElement("authentication")).UserName;

            IFile package = new Mivavia.Fio.File();
            using (var gzip = new GZipStream(File.OpenRead(packagePath), CompressionMode.Decompress))
            using (var tar = new TarReader(gzip))
            {
                TarEntry entry;
                while ((entry = tar.GetNextEntry()) != null && entry.Name != "package.yaml")
                {
                }
                package.Reader.Read(entry?.DataStream ?? throw new InvalidDataException("The package holds no package.yaml."));
            }
            string target = Path.Combine(hubFolder, hub, user,
                (string) package.Tree.GetElement("name") + "_" + (string) package.Tree.GetElement("version") + ".sina");
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(packagePath, target, true);
        }

        /// <summary>
        /// Prints the hub's packages whose name holds the filter (all for an empty one).
        /// </summary>
        public void Search(Uri uri, string apiVersion, string hub, string sinaPath, string filter)
        {
            string hubPath = Path.Combine(HubFolder(uri), hub);
            if (hub != "public" && !File.Exists(Path.Combine(sinaPath, "authentication.yaml")))
            {
                throw new Exception(Unauthorized);
            }
            var table = new ConsoleTable("Owner", "Name", "Version", "Install");
            if (Directory.Exists(hubPath))
            {
                foreach (string file in Directory.GetFiles(hubPath, "*.sina", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    string owner = Path.GetFileName(Path.GetDirectoryName(file));
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    string name = fileName.Substring(0, fileName.LastIndexOf('_'));
                    string version = fileName.Substring(fileName.LastIndexOf('_') + 1);
                    if (string.IsNullOrEmpty(filter) || name.Contains(filter))
                    {
                        table.AddRow(owner, name, version, owner + "/" + name + ":" + version);
                    }
                }
            }
            table.Write(Format.MarkDown);
        }

        private static string HubFolder(Uri uri)
        {
            if (!uri.IsFile)
            {
                throw new Exception("Hub " + uri + " cannot be reached: only a hub folder given as a file:// URI is served here.");
            }
            return uri.LocalPath;
        }

        private static ITree ReadYaml(string path)
        {
            IFile file = new Mivavia.Fio.File();
            file.Reader.Read(path);
            return file.Tree;
        }
    }
}
