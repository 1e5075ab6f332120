/*
 * Builds the "search" command, which has a required --hub option and an optional filter argument.
 * The handler creates a SinaLib from the stored Config, passes both values to its Search and logs
 * "Search " followed by the result's search element. Any exception is logged and gives exit code
 * 1.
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
    /// "search" command: lists the packages of a hub whose name holds the filter.
    /// </summary>
    public class Search
    {
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Search(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command SearchHandler()
        {
            Manager Log = Manager.Instance;
            Command searchCommand = new Command("search", "Searches the packages of a hub");
            searchCommand.Add(new Option<string>("--hub", "public or the name of your private hub")
                {Name = "hub", IsRequired = true});
            searchCommand.Add(new Argument<string>("filter")
                {Name = "filter", Description = "part of the package name", Arity = new ArgumentArity(0, 1)});
            searchCommand.Handler = CommandHandler.Create<string, string>((filter, hub) =>
            {
                try
                {
                    SinaLib sinaLib = Application.CreateSinaLib(_config);
                    // The filter is passed on unchanged, null included.
                    ITree res = sinaLib.Search(filter, hub);
                    Log.Info("sina", "Search " + (string) res.GetElement("search"));
                }
                catch (Exception ex)
                {
                    Log.Error("sina", ex.Message);
                    return 1;
                }

                return 0;
            });

            return searchCommand;
        }
    }
}
