/*
 * Builds the "logout" command, which works on the file system alone and never creates a SinaLib:
 * it deletes authentication.yaml from the sina folder under the root given to the constructor.
 * Unlike Lint, List, Pull, Push and Version, this constructor takes the root first and the Config
 * second.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "logout" command: removes the stored login, the authentication.yaml under the sina folder.
    /// </summary>
    public class Logout
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Logout(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command LogoutHandler()
        {
            Manager Log = Manager.Instance;
            Command logoutCommand = new Command("logout", "Removes your login to the hub");
            logoutCommand.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    string authenticationPath = Path.Combine(_kubeopsroot, "sina", "authentication.yaml");
                    // A missing file is not an error. The user is told they are not logged in and
                    // the exit code is 0, so logging out twice still succeeds.
                    if (!File.Exists(authenticationPath))
                    {
                        Log.Info("sina", "You are not logged in.");
                        return 0;
                    }

                    // A file that can't be deleted, for example because permission is missing,
                    // throws into the catch and gives exit code 1.
                    File.Delete(authenticationPath);
                    Log.Info("sina", "Logout succeeded.");
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return logoutCommand;
        }
    }
}
