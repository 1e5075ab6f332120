using System;
using System.Collections.Generic;
using System.IO;
using Mivavia.Fio;
using Mivavia.Logging;

namespace KubeOps.SinaLib
{
    /// <summary>
    /// Configuration class that contains the worker configuration of Sina.
    /// </summary>
    public class Config
    {
        private Manager Log = Manager.Instance;

        /// <summary>
        /// The version starts empty, so until ReadDefault or SetConfigApiversion runs, the
        /// version-checked getters never return the stored values.
        /// </summary>
        private string ConfigApiversion = string.Empty;

        private string AppDirectory, HubURI, PluginPath, WorkspacePath, LoggingLevel;
        private Boolean Housekeeping;
        private IDictionary<string, int> logging;
        private ITree Tree;

        /// <summary>
        /// Create an empty Sina configuration.
        /// </summary>
        public Config(string appDirectory)
        {
            // Only the app folder is set here. The other values stay null or false until
            // ReadDefault or the setters run.
            AppDirectory = appDirectory;
        }

        /// <summary>
        /// Read in the default configuration.
        /// </summary>
        public void ReadDefault()
        {
            // read in the environment variable
            var rootDir = Environment.GetEnvironmentVariable("KUBEOPSROOT");
            // An unset or empty KUBEOPSROOT falls back to /var/kubeops. For example, the plugin
            // folder then becomes /var/kubeops/plugins.
            if (string.IsNullOrEmpty(rootDir)) rootDir = "/var/kubeops";

            // This must match, character for character, the case labels in GetHub, GetPlugins,
            // GetWorkspace and GetLoggingLevel, or those getters stop returning the stored values.
            ConfigApiversion = "mivavia/sina/config/v2";
            HubURI = "https://hub.dispatch.example/v4/dispatcher/";
            // Path.Combine takes the second part as is if it is rooted, so only a relative name
            // keeps the plugin folder under the root.
            PluginPath = Path.Combine(rootDir, "plugins");
            // The workspace does not follow the root folder. It stays fixed whatever KUBEOPSROOT
            // holds.
            WorkspacePath = "/tmp/sina/process/";
            logging = new Dictionary<string, int>();
            // The key "default" with level Info is the only entry the defaults provide.
            logging.Add("default", (int) Mivavia.Logging.LoggingLevel.Info);
            LoggingLevel = "info";
            Housekeeping = false;
        }

        /// <summary>
        /// Sets the ConfigApivesion.
        /// </summary>
        /// <param name="ConfigApiversion">ConfigApivesion that should be used by SinaLib.</param>
        public void SetConfigApiversion(String ConfigApiversion)
        {
            // Setting any value other than the supported version makes the version-checked getters
            // skip the stored settings.
            this.ConfigApiversion = ConfigApiversion;
        }

        /// <summary>
        /// Sets the app directory.
        /// </summary>
        /// <param name="path">Directory that should be used by SinaLib.</param>
        public void SetPath(string path)
        {
            AppDirectory = path;
        }

        /// <summary>
        /// Sets the URI of the Hub.
        /// </summary>
        /// <param name="HubURI">Hub URI that should be used by SinaLib.</param>
        public void SetHub(string HubURI)
        {
            this.HubURI = HubURI;
        }

        /// <summary>
        /// Sets the path of the Plugins.
        /// </summary>
        /// <param name="pluginPath">Directory that should be used by SinaLib.</param>
        public void SetPluginPath(string pluginPath)
        {
            PluginPath = pluginPath;
        }

        /// <summary>
        /// Sets the path of the temporary Workspace directory.
        /// </summary>
        /// <param name="workspacePath">Directory used for the temporary workspaces.</param>
        public void SetWorkspacePath(string workspacePath)
        {
            WorkspacePath = workspacePath;
        }

        /// <summary>
        /// Sets the Hosekeeping switch for the temporary workspaces.
        /// </summary>
        public void SetHousekeeping(bool housekeeping)
        {
            Housekeeping = housekeeping;
        }

        /// <summary>
        /// Sets the logging configurations.
        /// </summary>
        /// <param name="logging">Dictionary of the logging configurations.</param>
        public void SetLogging(IDictionary<string, int> logging)
        {
            // The caller's dictionary is kept by reference, so later changes the caller makes show
            // up in GetLogging.
            this.logging = logging;
        }

        /// <summary>
        /// Set the default level of console output.
        /// </summary>
        /// <param name="loggingLevel">Configured level of console output.</param>
        public void SetLoggingLevel(string loggingLevel)
        {
            LoggingLevel = loggingLevel;
        }

        /// <summary>
        /// Access and return the current ConfigApiversion.
        /// </summary>
        /// <returns>The current ConfigApiversion.</returns>
        public string GetConfigApiversion()
        {
            return ConfigApiversion;
        }

        /// <summary>
        /// Access and return the app directory of Sina.
        /// </summary>
        /// <returns>The current associated app directory as <see cref="DirectoryInfo"/>.</returns>
        public DirectoryInfo GetAppDirectory()
        {
            // A null folder is reported as an application error. An empty path is not caught here.
            if (AppDirectory == null) throw new AppException(ErrorCodes.FILE_NOT_FOUND, "Sina Directory not found.");

            DirectoryInfo directoryInfo = new DirectoryInfo(AppDirectory);
            return directoryInfo;
        }

        /// <summary>
        /// Access and return the associated KubeOps Hub URI.
        /// </summary>
        /// <returns>The associated KubeOps Hub URI.</returns>
        public Uri GetHub()
        {
            // Only the version string set by ReadDefault returns the stored hub address. Any other
            // value, including the empty default, takes the other branch.
            switch (ConfigApiversion)
            {
                case "mivavia/sina/config/v2":
                    return new Uri(HubURI);
                default:
                    return new Uri(string.Empty);
            }
        }

        /// <summary>
        /// Access and return the Plugin directory.
        /// </summary>
        /// <returns>The Plugin directory as <see cref="DirectoryInfo"/>.</returns>
        public DirectoryInfo GetPlugins()
        {
            switch (ConfigApiversion)
            {
                case "mivavia/sina/config/v2":
                    return new DirectoryInfo(PluginPath);
                default:
                    return new DirectoryInfo(string.Empty);
            }
        }

        /// <summary>
        /// Access and return the Workspace directory.
        /// </summary>
        /// <returns>The Workspace directory as <see cref="DirectoryInfo"/>.</returns>
        public DirectoryInfo GetWorkspace()
        {
            switch (ConfigApiversion)
            {
                case "mivavia/sina/config/v2":
                    return new DirectoryInfo(WorkspacePath);
                default:
                    return new DirectoryInfo(string.Empty);
            }
        }

        /// <summary>
        /// This returns the stored dictionary without checking the version, and it is null if
        /// neither ReadDefault nor SetLogging has run.
        /// </summary>
        public IDictionary<string, int> GetLogging()
        {
            return logging;
        }

        public string GetLoggingLevel()
        {
            switch (ConfigApiversion)
            {
                case "mivavia/sina/config/v2":
                    return LoggingLevel;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Unlike the folder getters, this ignores the config version.
        /// </summary>
        public Boolean GetHousekeeping()
        {
            return Housekeeping;
        }

        /// <summary>
        /// This returns the raw string without checking the version, unlike GetPlugins.
        /// </summary>
        public string GetPluginPath()
        {
            return PluginPath;
        }
    }
}
