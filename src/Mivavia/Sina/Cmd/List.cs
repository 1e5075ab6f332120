/*
 * Builds the "list" command. Its handler creates a SinaLib from the stored Config and has it print
 * the installed deployments. It returns 1 when creating the library or listing throws, after
 * logging the exception's message under "sina", and 0 otherwise.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.SinaLib;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "list" command: prints the table of installed deployments.
    /// </summary>
    public class List
    {
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public List(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command Lister()
        {
            Manager Log = Manager.Instance;
            Command listCommand = new Command("list", "Lists your installed deployments");
            listCommand.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    // A new library is created on every invocation, from the Config given to the
                    // constructor.
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    sinaLib.List();
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return listCommand;
        }
    }
}
