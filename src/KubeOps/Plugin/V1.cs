using System;
using System.Collections.Generic;
using System.IO;
using KubeOps.SinaLib;
using KubeOps.SinaLib.FileHandling;
using Mivavia.Fio;
using Mivavia.Taskrunner.Plugin.V1;
using File = System.IO.File;

namespace KubeOps.Plugin
{
    /// <summary>
    /// Version 1 of the plug-in: one library, set up as sina sets it up, shared by its tasks.
    /// </summary>
    public class V1
    {
        private ISina lib;

        /// <summary>
        /// Uses KUBEOPSROOT (else /var/kubeops) and the hub of &lt;root&gt;/sina/config.yaml when
        /// that file exists, else the default settings.
        /// </summary>
        public V1()
        {
            string rootPath = Environment.GetEnvironmentVariable("KUBEOPSROOT");
            if (string.IsNullOrEmpty(rootPath))
                rootPath = "/var/kubeops";
            Config config = new Config(Path.Combine(rootPath, "sina"));
            config.ReadDefault();
            string configPath = Path.Combine(rootPath, "sina", "config.yaml");
            if (File.Exists(configPath))
            {
                using (FileStream configStream = File.OpenRead(configPath))
                    config.SetHub((string) FileValidator.Validate(configStream).GetElement("spec.hub"));
            }

            KubeOps.SinaLib.SinaLib sinaLib = new KubeOps.SinaLib.SinaLib();
            sinaLib.SetConfig(rootPath, config.GetHub().ToString(), config.GetHousekeeping(), config.GetLogging(),
                config.GetPluginPath());
            lib = sinaLib;
        }

        /// <summary>
        /// Runs one task of the task runner; any task name but install, update, delete and login
        /// is logged as an error and returns false.
        /// </summary>
        public bool Run(ISandbox sandbox, string taskName, ITree task)
        {
            switch (taskName)
            {
                case "install":
                    return new Install(lib).Execute(sandbox, task);
                case "update":
                    return new Update(lib).Run(sandbox, task);
                case "delete":
                    return new Delete(lib).Run(sandbox, task);
                case "login":
                    return new Login(lib).Run(sandbox, task);
                default:
                    sandbox.GetLoggingManager().Error("default", "Task " + taskName + " is not supported.", false);
                    return false;
            }
        }

        /// <summary>
        /// Converts each element with its runtime ToString through dynamic dispatch; an empty list
        /// gives an empty array. Any exception, such as a null element or null list, makes it
        /// return null, which the library then receives as values.
        /// </summary>
        public static string[] DynamicListToStringArray(IList<Object> list)
        {
            try
            {
                string[] _result = new string[list.Count];
                int _pos = 0;

                foreach (dynamic _curr in list)
                    _result[_pos++] = _curr.ToString();

                return _result;
            }
            catch (Exception) { return null; }
        }
    }
}
