/*
 * Builds the "remove" command, which takes a deployment name and deletes its entry from the
 * Storage kept in the sina folder under the root. The handler goes straight to Storage and never
 * creates a SinaLib. Like Logout and Search, the constructor takes the root first and the Config
 * second.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "remove" command: takes a deployment off the stored list without running the package's
    /// delete section.
    /// </summary>
    public class Remove
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Remove(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command RemoveHandler()
        {
            Manager Log = Manager.Instance;
            Command removeCommand =
                new Command("remove", "Removes a deployment from the list without running its delete section");
            removeCommand.Add(new Argument<string>("deploymentname")
                {Name = "deploymentname", Description = "name of the deployment"});
            removeCommand.Handler = CommandHandler.Create<string>(deploymentname =>
            {
                try
                {
                    // Storage is opened on the sina folder under the constructor's root, so a root
                    // of /var/kubeops gives /var/kubeops/sina.
                    Storage storage = new Storage(Path.Combine(_kubeopsroot, "sina"));
                    // A name that DeleteDeployment doesn't find comes back as false rather than an
                    // exception. It is turned into an error message and exit code 1.
                    if (!storage.DeleteDeployment(deploymentname))
                    {
                        Log.Error("sina", "Deployment " + deploymentname + " does not exist.");
                        return 1;
                    }

                    // Reached only after the entry was removed, and the command then returns 0.
                    Log.Info("sina", "Deployment " + deploymentname + " removed.");
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return removeCommand;
        }
    }
}
