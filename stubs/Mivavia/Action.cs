// Plain stand-in for Mivavia.Project.BatchEngine, the task runner that runs a package's tasks
// against a cluster (no cluster here): it packs batches, lints their task lists, and reports each
// task it would run on the log.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mivavia.Archive;
using Mivavia.Fio;
using Newtonsoft.Json.Linq;

namespace Mivavia.Project.BatchEngine
{
    public class Action
    {
        private readonly Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;
        private readonly Mivavia.Workspace.Manager workspace;
        private readonly ITree options;

        public Action(string pluginPath, Mivavia.Workspace.Manager workspace, ITree options)
        {
            this.workspace = workspace;
            this.options = options;
        }

        /// <summary>
        /// Reads a batch description and writes &lt;name&gt;.batch, a gzip tar holding it as
        /// batch.yaml, into the manager's folder.
        /// </summary>
        public void Build(Stream batch)
        {
            IFile description = new Mivavia.Fio.File();
            description.Reader.Read(batch);
            string name = description.Tree.GetElement("name") ?? throw new InvalidDataException("The batch has no name.");

            Mivavia.Workspace.Info info = workspace.Create("build");
            description.Writer.Write(Path.Combine(info.Path, "batch.yaml"));
            Tgz.Compress(Path.Combine(workspace.Path, name + ".batch"),
                new Dictionary<string, string> { { "batch.yaml", Path.Combine(info.Path, "batch.yaml") } });
            workspace.Cleanup();
        }

        /// <summary>
        /// Extracts the batch, reads it and each values file, and reports its tasks in order.
        /// </summary>
        public void Run(Stream batch, List<FileStream> values, string workingPath)
        {
            Mivavia.Workspace.Info info = workspace.CreateAndExtractTgz("run", batch);
            IFile description = new Mivavia.Fio.File();
            description.Reader.Read(Path.Combine(info.Path, "batch.yaml"));
            foreach (FileStream value in values)
            {
                using (value)
                {
                    new Mivavia.Fio.File().Reader.Read(value);
                }
            }

            string name = description.Tree.GetElement("name");
            string nameSpace = options.GetElement("namespace");
            foreach (KeyValuePair<int, ITree> task in description.Tree.GetSubTreeList("run"))
            {
                Log.Info("batch", name + ": task " + (task.Key + 1) + " " + task.Value.GetElement("task")
                                  + (nameSpace == null ? string.Empty : " in namespace " + nameSpace), false);
            }
            workspace.Cleanup();
        }

        /// <summary>
        /// True when every item of the tree's run list is a map naming a task.
        /// </summary>
        public bool Lint(ITree tree)
        {
            return tree.GetList("run").All(item => item is JObject task && task["task"] is JValue { Type: JTokenType.String });
        }
    }
}
