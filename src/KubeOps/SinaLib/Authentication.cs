/*
 * Loads credentials from authentication.yaml in the given directory, setting Token from the file's
 * "authentication" element.
 */
using Mivavia.Fio;
using System.IO;

namespace KubeOps.SinaLib
{
    public class Authentication
    {
        public string Token;
        public string Username;

        public Authentication(string authenticationDirectory)
        {
            var authenticationFile = Path.Combine(authenticationDirectory, "authentication.yaml");
            if (System.IO.File.Exists(authenticationFile))
            {
                IFile data = new Mivavia.Fio.File();

                data.Reader.Read(authenticationFile);

                // When the file exists, Username is an empty string, but when it is missing
                // Username is null, so callers can tell the two cases apart.
                Username = "";
                Token = data.Tree.GetElement("authentication");
            }
            else
            {
                Username = null;
                Token = null;
            }
        }
    }
}
