/*
 * Builds the "login" subcommand, whose handler passes the user name and password to SinaLib.Login
 * and returns exit code 0 on success and 1 when any exception is thrown.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.SinaLib;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "login" command: logs in to the hub and stores the login under the sina folder.
    /// </summary>
    public class Login
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Login(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command Handler()
        {
            Manager Log = Manager.Instance;
            Command loginCommand = new Command("login", "Logs in to the hub");
            // Both options are required, so the parser rejects a call missing -u or -p before the
            // handler runs.
            loginCommand.Add(new Option<string>("-u", "user name") {Name = "user", IsRequired = true});
            loginCommand.Add(new Option<string>("-p", "password") {Name = "password", IsRequired = true});
            loginCommand.Handler = CommandHandler.Create<string, string>((user, password) =>
            {
                try
                {
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    sinaLib.Login(user, password);
                    // Reached only if Login returns without throwing.
                    Log.Info("sina", "Login succeeded.");
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return loginCommand;
        }
    }
}
