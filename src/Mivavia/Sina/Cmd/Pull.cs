/*
 * Builds the "pull" command, which has a required --hub option and a packagename argument in
 * owner/name:version form. The handler creates a SinaLib from the stored Config and has it pull
 * the package into the current working directory. It then logs the text found under "Pulled" in
 * the result. Any exception is logged and gives exit code 1.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "pull" command: downloads owner/name:version from a hub into the current directory.
    /// </summary>
    public class Pull
    {
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public Pull(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command Puller()
        {
            Manager Log = Manager.Instance;
            Command pullCommand = new Command("pull", "Downloads a SINA Package from a hub");
            pullCommand.Add(new Option<string>("--hub", "public or the name of your private hub")
                {Name = "hub", IsRequired = true});
            pullCommand.Add(new Argument<string>("packagename")
                {Name = "packagename", Description = "owner/name:version"});
            // Handler parameters are bound by name, so packagename and hub must match the Name set
            // on the argument and the option. Their order in the lambda doesn't need to follow the
            // order of the Add calls.
            pullCommand.Handler = CommandHandler.Create<string, string>((packagename, hub) =>
            {
                try
                {
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    // The destination is the working directory at the time the command runs.
                    ITree res = sinaLib.Pull(packagename, Directory.GetCurrentDirectory(), null, hub);
                    Log.Info("sina", (string) res.GetElement("Pulled"));
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return pullCommand;
        }
    }
}
