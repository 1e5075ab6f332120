/*
 * Defines the build subcommand. It looks for package.yaml in the current working directory, builds
 * it with a SinaLib created from the shared Config, and logs the result tree's error or Info
 * entry. The handler's return value becomes the exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    internal class Build
    {
        Manager Log = Manager.Instance;
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public Build(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }


        public Command Builder()
        {
            Command command = new Command("build", "Builds your SINA Package");
            command.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    string packagePath = Directory.GetCurrentDirectory();
                    // The path always comes from the working directory, because the handler takes
                    // no arguments.
                    packagePath += "/package.yaml";
                    if (File.Exists(packagePath))
                    {
                        // GetDirectoryName strips the file name, so /src/pkg/package.yaml gives
                        // /src/pkg, the working directory again.
                        string buildPath = Path.GetDirectoryName(packagePath);
                        SinaLib sinaLib = Application.CreateSinaLib(_config);
                        ITree res = sinaLib.Build(packagePath, buildPath);
                        // A non-null error entry is only logged; exit code 1 comes from a missing
                        // package.yaml or a thrown exception.
                        if (res.GetElement("error") != null)
                        {
                            Log.Error("sina", (string) res.GetElement("error"));
                            Log.Error("sina","Package build failed.");
                        }
                        else
                        {
                            Log.Info("sina", (string) res.GetElement("Info"));
                        }
                    }
                    else 
                    {
                        Log.Error("sina", $"package.yaml not found or does not exist.");
                        return 1;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return command;
        }
    }
}
