/*
 * Builds the "push" command, which has a required --hub option and an optional file argument. The
 * handler chooses the package path, creates a SinaLib from the stored Config and has it push that
 * file. It then logs "Push " followed by the result's push element. Any exception is logged and
 * gives exit code 1.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "push" command: uploads a built package to a hub; by default the package.sina that
    /// "build" wrote into the current directory.
    /// </summary>
    public class Push
    {
        private Config _config { get; set; }
        private string _kubeopsroot { get; set; }

        public Push(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command Pusher()
        {
            Manager Log = Manager.Instance;
            Command pushCommand = new Command("push", "Pushes your SINA Package to a hub");
            pushCommand.Add(new Option<string>("--hub", "public or the name of your private hub")
                {Name = "hub", IsRequired = true});
            pushCommand.Add(new Argument<string>("file")
                {Name = "file", Description = "the .sina file, package.sina by default", Arity = new ArgumentArity(0, 1)});
            pushCommand.Handler = CommandHandler.Create<string, string>((file, hub) =>
            {
                try
                {
                    // With no file given, the path falls back to package.sina in the working
                    // directory, so running in /work pushes /work/package.sina. A path that is
                    // given is passed on unchanged.
                    string packagePath = file ?? Path.Combine(Directory.GetCurrentDirectory(), "package.sina");
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    ITree res = sinaLib.Push(packagePath, hub);
                    Log.Info("sina", "Push " + (string) res.GetElement("push"));
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return pushCommand;
        }
    }
}
