/*
 * Builds the "version" command. Its handler creates a SinaLib from the stored Config, asks it for
 * version information and logs three lines: the version, the license and the company. An exception
 * from any of these steps is logged and gives exit code 1.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "version" command: prints the version, licence and company of sina.
    /// </summary>
    public class Version
    {
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public Version(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command VersionPrinter()
        {
            Manager Log = Manager.Instance;
            Command versionCommand = new Command("version", "Prints the version of SINA");
            versionCommand.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    ITree res = sinaLib.Version();
                    // The version number comes from the library's AppVersion property and not from
                    // the tree that Version returns, which supplies only the license and company
                    // lines.
                    Log.Info("sina", "Version: " + sinaLib.AppVersion);
                    Log.Info("sina", (string) res.GetElement("license"));
                    Log.Info("sina", (string) res.GetElement("company"));
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return versionCommand;
        }
    }
}
