/*
 * Entry point of the sina command-line tool. It resolves the root directory from KUBEOPSROOT,
 * falling back to /var/kubeops, makes sure its sina subdirectory exists, and resets a sina/tmp
 * workspace on every start. It then fills a Config from sina/config.yaml or from defaults and
 * applies the configured log level. Next it registers each subcommand on a System.CommandLine root
 * command and invokes it with the process arguments. CreateSinaLib is shared with the subcommands,
 * which call it to get a configured SinaLib from the same Config.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    internal class Application
    {
        /// <summary>
        /// Returns Init's result, which is the exit code of whichever command System.CommandLine
        /// ran.
        /// </summary>
        private static int Main(string[] args)
        {
            var app = new Application();
            return app.Init(args);
        }

        /// <summary>
        /// Builds a new SinaLib on every call from the config's hub, housekeeping flag, logging map
        /// and plugin path.
        /// </summary>
        public static SinaLib CreateSinaLib(Config config)
        {
            string serviceHub = config.GetHub().ToString();
            bool serviceHousekeeping = config.GetHousekeeping();
            IDictionary<string, int> serviceLogging = config.GetLogging();
            // Reads KUBEOPSROOT again instead of taking the root from Init, so the fallback here
            // is the raw /var/kubeops string, not one normalized with GetFullPath.
            string homePathDir = Environment.GetEnvironmentVariable("KUBEOPSROOT");
            string servicePluginPath = config.GetPluginPath();

            if (string.IsNullOrEmpty(homePathDir))
                homePathDir = "/var/kubeops";
            SinaLib sinaLib = new SinaLib();
            sinaLib.SetConfig(homePathDir, serviceHub, serviceHousekeeping, serviceLogging, servicePluginPath);
            return sinaLib;
        }

        public int Init(string[] args)
        {
            Manager log = Manager.Instance;

            string homePathDir = Environment.GetEnvironmentVariable("KUBEOPSROOT");
            if (string.IsNullOrEmpty(homePathDir))
            {
                // The normalized fallback becomes the base for sina/, config.yaml and tmp/.
                homePathDir = Path.GetFullPath("/var/kubeops");
                log.Debug1("sina", $"No $KUBEOPSROOT environment variable set, using {homePathDir}");
            }
            else
            {
                log.Debug1("sina", $"Found $KUBEOPSROOT environment variable as {homePathDir}");
            }

            // Create runs only when the directory is missing, so an existing sina directory and
            // its config.yaml are kept.
            DirectoryInfo config_dir = new DirectoryInfo(Path.Combine(homePathDir, "sina"));
            if (!config_dir.Exists)
                config_dir.Create();

            // The tmp workspace is deleted recursively and recreated, so nothing in sina/tmp
            // survives from one run to the next.
            DirectoryInfo tmpDirInfo = new DirectoryInfo(Path.Combine(config_dir.FullName, "tmp"));
            if (tmpDirInfo.Exists)
                tmpDirInfo.Delete(true);
            tmpDirInfo.Create();


            Config config = new Config(config_dir.FullName);
            string configPath = Path.Combine(config_dir.FullName, "config.yaml");

            if (File.Exists(configPath))
            {
                FileStream fileStreamConfig = File.OpenRead(configPath);
                // Values are read with dotted keys and cast directly; an entry of another type
                // makes a cast throw, and nothing in Init catches it.
                ITree treeConfig = KubeOps.SinaLib.FileHandling.FileValidator.Validate(fileStreamConfig);

                config.SetConfigApiversion((string) treeConfig.GetElement("apiversion"));
                config.SetHub((string) treeConfig.GetElement("spec.hub"));
                config.SetPluginPath((string) treeConfig.GetElement("spec.plugins"));
                // In this branch the workspace is pointed at the tmp directory recreated above.
                config.SetWorkspacePath(tmpDirInfo.FullName);

                config.SetHousekeeping((bool) treeConfig.GetElement("spec.housekeeping"));

                string loggingString = (string) treeConfig.GetElement("spec.logging");
                // The raw level name is stored here, while SetLogging below stores the numeric
                // map.
                config.SetLoggingLevel(loggingString);
                IDictionary<string, int> loggingValue = new Dictionary<string, int>();
                // Matching is case-sensitive, so for example "Info" is not recognised, falls to
                // the default case and gives Error under the key default.
                switch (loggingString)
                {
                    case "error":
                        loggingValue.Add("default", (int) LoggingLevel.Error);
                        break;
                    case "warning":
                        loggingValue.Add("default", (int) LoggingLevel.Warning);
                        break;
                    case "info":
                        loggingValue.Add("default", (int) LoggingLevel.Info);
                        break;
                    case "debug1":
                        loggingValue.Add("default", (int) LoggingLevel.Debug1);
                        break;
                    case "debug2":
                        loggingValue.Add("default", (int) LoggingLevel.Debug2);
                        break;
                    case "debug3":
                        loggingValue.Add("default", (int) LoggingLevel.Debug3);
                        break;
                    default:
                        loggingValue.Add("default", (int) LoggingLevel.Error);
                        break;
                }

                config.SetLogging(loggingValue);
            }
            else
            {
                log.Debug1("default", $"read default config ");
                config.ReadDefault();
            }

            // The indexer needs a default key; the file branch always adds one, so ReadDefault
            // must provide it too or this lookup fails.
            log.SetLogLevel("default", (LoggingLevel) config.GetLogging()["default"]);
            log.Debug1("sina", $"config SpecHub: {config.GetHub().AbsoluteUri}");
            log.Debug1("sina", $"config SpecHousekeeping: {config.GetHousekeeping().ToString()}");
            log.Debug1("sina", $"config SpecLogging: {((LoggingLevel) config.GetLogging()["default"])}");
            log.Debug1("sina", $"config SpecPlugins: {config.GetPlugins().FullName}");
            log.Debug1("sina", $"config SpecWorkspace: {config.GetWorkspace().FullName}");

            // This instance only reports the version; the build and create handlers create their
            // own through CreateSinaLib.
            SinaLib sinaLib = CreateSinaLib(config);
            log.Info("sina", $"SINA version: {sinaLib.AppVersion}");

            var rootCommand = new System.CommandLine.RootCommand("Sina is a SoftwareINstAller for kubernetes cluster")
            {
                Name = "sina"
            };

            // Constructor argument order varies between subcommands, (homePathDir, config) or
            // (config, homePathDir), so check each one when editing.
            System.CommandLine.Command loginCommand = new Login(homePathDir, config).Handler();
            rootCommand.AddCommand(loginCommand);
            log.Debug3("sina", "add login command");

            System.CommandLine.Command searchCommand = new Search(homePathDir, config).SearchHandler();
            rootCommand.AddCommand(searchCommand);
            log.Debug3("sina", "add search command");

            System.CommandLine.Command buildCommand = new Build(config, homePathDir).Builder();
            rootCommand.AddCommand(buildCommand);
            log.Debug3("sina", "add build command");

            System.CommandLine.Command pushCommand = new Push(config, homePathDir).Pusher();
            rootCommand.AddCommand(pushCommand);
            log.Debug3("sina", "add push command");

            System.CommandLine.Command pullCommand = new Pull(config, homePathDir).Puller();
            rootCommand.AddCommand(pullCommand);
            log.Debug3("sina", "add pull command");

            System.CommandLine.Command installCommand = new Install(config, homePathDir).Installer();
            rootCommand.AddCommand(installCommand);
            log.Debug3("sina", "add install command");

            System.CommandLine.Command updateCommand = new Update(config, homePathDir).Updater();
            rootCommand.AddCommand(updateCommand);
            log.Debug3("sina", "add update command");

            System.CommandLine.Command deleteCommand = new Delete(homePathDir, config).DeleteHandler();
            rootCommand.AddCommand(deleteCommand);
            log.Debug3("sina", "add delete command");

            System.CommandLine.Command listCommand = new List(config, homePathDir).Lister();
            rootCommand.AddCommand(listCommand);
            log.Debug3("sina", "add list command");

            System.CommandLine.Command lintCommand = new Lint(config, homePathDir).LintHandler();
            rootCommand.AddCommand(lintCommand);
            log.Debug3("sina", "add lint command");

            System.CommandLine.Command versionCommand = new Version(config, homePathDir).VersionPrinter();
            rootCommand.AddCommand(versionCommand);
            log.Debug3("sina", "add version command");

            System.CommandLine.Command createCommand = new Create(homePathDir, config).CreateHandler();
            rootCommand.AddCommand(createCommand);
            log.Debug3("sina", "add create command");

            System.CommandLine.Command logoutCommand = new Logout(homePathDir, config).LogoutHandler();
            rootCommand.AddCommand(logoutCommand);
            log.Debug3("sina", "add logout command");

            System.CommandLine.Command removeCommand = new Remove(homePathDir, config).RemoveHandler();
            rootCommand.AddCommand(removeCommand);
            log.Debug3("sina", "add remove command");

            // Parses args against the registered subcommands and returns the chosen handler's exit
            // code to Main.
            return rootCommand.Invoke(args);
        }
    }
}
