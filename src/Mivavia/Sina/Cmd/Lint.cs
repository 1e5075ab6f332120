/*
 * Builds the "lint" command of the sina command line. Its handler checks that package.yaml exists
 * in the current working directory, then creates a SinaLib from the stored Config and has it lint
 * that file. The handler's int result is the exit code: 1 when the manifest is missing or anything
 * throws, in which case the message is logged under "sina", and 0 otherwise.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "lint" command: checks the task lists of package.yaml in the current directory; the library
    /// logs the verdict.
    /// </summary>
    public class Lint
    {
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public Lint(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command LintHandler()
        {
            Manager Log = Manager.Instance;
            Command lintCommand = new Command("lint", "Checks package.yaml in the current directory");
            // The lambda runs only when the command is invoked, so the working directory is read
            // at that moment and not when the command is built.
            lintCommand.Handler = CommandHandler.Create(() =>
            {
                try
                {
                    // The manifest is found as "build" finds it.
                    string packagePath = Directory.GetCurrentDirectory() + "/package.yaml";
                    // The file is checked before any library is created, so a missing manifest
                    // gets its own message and exit code 1.
                    if (!File.Exists(packagePath))
                    {
                        Log.Error("sina", "package.yaml not found or does not exist.");
                        return 1;
                    }

                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    // The exit code depends only on whether Lint throws.
                    sinaLib.Lint(packagePath);
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return lintCommand;
        }
    }
}
