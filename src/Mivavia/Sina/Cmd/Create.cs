/*
 * Defines the create subcommand, which asks a SinaLib built from the shared Config to generate
 * package.yaml and template.yaml in the current working directory.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    public class Create
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Create(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }


        public Command CreateHandler()
        {
            Manager Log = Manager.Instance;
            Command createCommand =
                new Command("create", "Creates a package.yaml and a template.yaml for you to manipulate");

            // Exceptions are caught and only logged, on the default channel rather than sina, and
            // this handler returns no exit code of its own.
            createCommand.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    sinaLib.Create(System.IO.Directory.GetCurrentDirectory());
                }
                catch (Exception ex)
                {
                    Log.Error("default", ex.Message);
                }
            });

            return createCommand;
        }
    }
}
