// The task runner's part in one short example: takes the plug-in through IPluginInfo, checks that it
// offers version 1, and runs one task on it.
// Usage: PluginHost <task> <task.yaml> [values.yaml]
using System;
using System.Collections.Generic;
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Taskrunner.Plugin.V1;

namespace KubeOps.PluginHost
{
    /// <summary>
    /// Hands the task the process's log, and the values file as "config" under mergedFioFiles.
    /// </summary>
    internal class Sandbox : ISandbox
    {
        private readonly ITree config = new Tree();

        public Sandbox(ITree values)
        {
            if (values != null)
                config.SetSubTree("mergedFioFiles", values);
        }

        public Manager GetLoggingManager()
        {
            return Manager.Instance;
        }

        public ITree GetVariable(string name)
        {
            if (name != "config")
                throw new KeyNotFoundException("Variable " + name + " not found.");
            return config;
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: PluginHost <task> <task.yaml> [values.yaml]");
                return 2;
            }

            IPluginInfo info = new KubeOps.Plugin.Info();
            if (!info.GetVersionInfo(new List<int>()).Contains(1))
            {
                Console.WriteLine("The plug-in offers no version 1.");
                return 1;
            }

            dynamic plugin = info.GetInstance(1);
            ITree values = args.Length > 2 ? Read(args[2]) : null;
            bool result = plugin.Run(new Sandbox(values), args[0], Read(args[1]));
            Console.WriteLine("Task " + args[0] + (result ? " succeeded." : " failed."));
            return result ? 0 : 1;
        }

        private static ITree Read(string path)
        {
            IFile file = new Mivavia.Fio.File();
            file.Reader.Read(path);
            return file.Tree;
        }
    }
}
