/*
 * Runs a package's installation through the batch engine, with one method per package API version.
 * APIV2 first assembles a batch definition from the package tree: its metadata, imported files and
 * containers, and the installation task list. It builds that definition in a fresh batchv1
 * workspace and copies installation.batch one folder up before running it. APIV3 and APIV4 instead
 * run a batch file named by installation.batchengine.file, and APIV4 also passes the namespace.
 */
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Action = Mivavia.Project.BatchEngine.Action;
using File = System.IO.File;

namespace KubeOps.SinaLib
{
    class Install
    {
        public void APIV2(string WorkspaceInfoPath, ITree PackageTree, string PluginPath, string SinaPath, List<FileStream> ListFilestream, string Deploymentname)
        {
            Manager workspaceManager = new Manager(WorkspaceInfoPath, true);

            // The generated batch.yaml and its build output live in this separate batchv1
            // workspace, not directly in WorkspaceInfoPath.
            Info BatchEngineWorkspace = workspaceManager.Create("batchv1");

            ITree Batch = new Tree();
            Batch.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v1");
            Batch.SetElement("name", "installation");
            Batch.SetElement("description", (string)PackageTree.GetElement("description"));
            Batch.SetElement("version", (string)PackageTree.GetElement("version"));

            // Matched by substring, so any top-level key containing includes enables the build.
            // Without such a key nothing is generated, and the run at the end needs
            // installation.batch to exist already under WorkspaceInfoPath.
            if (PackageTree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
            {
                ITree IncludesTree = PackageTree.GetSubTree("includes");

                /* sorge dafür, dass die files korrekt importiert werden, also aus dem includes-tree transformiere
                *  include_folder in ../include_folder und baue damit files.
                */
                ITree FilesSubTree = new Tree();
                if (PackageTree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
                {
                    ITree BatchFileSubTree = new Tree();
                    IList<Object> TempObjectList = new List<Object>();

                    Dictionary<Int32, ITree> FilesList = PackageTree.GetSubTree("includes").GetSubTreeList("files");
                    foreach (KeyValuePair<Int32, ITree> FileTree in FilesList)
                    {
                        IList<String> FileTreeKeys = FileTree.Value.GetAllKeys();
                        Tree TmpSubTree = new Tree();
                        // Only the first key of each entry is kept. For example, an entry mapping
                        // that key to charts becomes the same key mapped to ../charts, and any
                        // further keys of the entry are dropped.
                        TmpSubTree.SetElement(FileTreeKeys[0], "../" + FileTree.Value.GetElement(FileTreeKeys[0]));
                        TempObjectList.Add(TmpSubTree.Map);
                    }
                    FilesSubTree.SetList("files", TempObjectList);
                }

                if (PackageTree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
                {
                    // Each name in this list is also used as a key into the includes.containers
                    // subtree, and the subtree found there is copied under the same name into
                    // import.containers.
                    IList<Object> IncludesContainerList = IncludesTree.GetList("containers");
                    ITree TempSubTree = new Tree();
                    foreach (Object ContainerObject in IncludesContainerList)
                    {
                        String Container = (String)ContainerObject;
                        ITree packageContainerTree = PackageTree.GetSubTree("includes.containers");
                        ITree SubContainerTree = packageContainerTree.GetSubTree(Container);
                        TempSubTree.SetSubTree(Container, SubContainerTree);
                    }
                    FilesSubTree.SetSubTree("containers", TempSubTree);
                }

                Batch.SetSubTree("import", FilesSubTree);

                // dann hole aus PackageTree die tasksequence
                ITree InstallationTree = PackageTree.GetSubTree("installation");
                // The run section is the installation.tasks list taken as it stands, without
                // changes.
                Batch.SetList("run", InstallationTree.GetList("tasks"));
                IFile batchFile = new Mivavia.Fio.File();
                // batch.yaml is the input that Build reads back through the stream opened below.
                batchFile.Writer.Write(BatchEngineWorkspace.Path + "/batch.yaml", Batch);

                Action buildAction = new Action(PluginPath, new Manager(BatchEngineWorkspace.Path, true), new Tree());

                FileStream batchStream = File.OpenRead(BatchEngineWorkspace.Path + "/batch.yaml");
                // The copy that follows expects Build to have left installation.batch beside
                // batch.yaml.
                buildAction.Build(batchStream);
                batchStream.Close();

                //kopiere das Batchfile ins workspace richtig
                File.Copy(BatchEngineWorkspace.Path + "/" + "installation.batch", BatchEngineWorkspace.Path + "/../" + "installation.batch");
            }

            // The build action above received an empty variable tree, and only this run gets the
            // plugin, working and config paths.
            Tree InstallationTreeRes = new Tree();
            InstallationTreeRes.SetElement("abspluginpath", PluginPath);
            InstallationTreeRes.SetElement("absworkingpath", WorkspaceInfoPath + '/');
            InstallationTreeRes.SetElement("absconfigpath", SinaPath);
            InstallationTreeRes.SetElement("absconfigfilepath", Path.Combine(SinaPath, "config.yaml"));

            Action packageInstallAction = new Action(PluginPath, new Manager(WorkspaceInfoPath, true), InstallationTreeRes);
            // Runs in the package workspace, so installation.batch is expected under
            // WorkspaceInfoPath whichever way the includes branch went.
            packageInstallAction.Run(File.OpenRead(WorkspaceInfoPath + "/installation.batch"), ListFilestream, WorkspaceInfoPath);
        }

        public void APIV3(string WorkspaceInfoPath, ITree PackageTree, string PluginPath, string SinaPath, List<FileStream> ListFilestream, string Deploymentname)
        {
            Tree tr = new Tree();

            tr.SetElement("abspluginpath", PluginPath);
            tr.SetElement("absworkingpath", WorkspaceInfoPath + '/');
            tr.SetElement("absconfigpath", SinaPath);
            tr.SetElement("absconfigfilepath", Path.Combine(SinaPath, "config.yaml"));


            // The batch file name is read from installation.batchengine.file and opened relative
            // to WorkspaceInfoPath. The run gets path variables but no namespace.
            ITree BatchEngineTree = PackageTree.GetSubTree("installation.batchengine");
            string batchFileName = BatchEngineTree.GetElement("file");
            Action action = new Action(PluginPath, new Manager(WorkspaceInfoPath, true), tr);
            action.Run(File.OpenRead(WorkspaceInfoPath + '/' + batchFileName), ListFilestream, WorkspaceInfoPath);
        }

        public void APIV4(string WorkspaceInfoPath, ITree PackageTree, string PluginPath, string SinaPath, List<FileStream> ListFilestream, string nameSpace, string Deploymentname)
        {
            Tree tr = new Tree();
            tr.SetElement("abspluginpath", PluginPath);
            tr.SetElement("absworkingpath", WorkspaceInfoPath + '/');
            tr.SetElement("absconfigpath", SinaPath);
            tr.SetElement("absconfigfilepath", Path.Combine(SinaPath, "config.yaml"));
            // The only difference from APIV3 is that the namespace variable is passed to the batch
            // run.
            tr.SetElement("namespace", nameSpace);

            ITree BatchEngineTree = PackageTree.GetSubTree("installation.batchengine");
            string batchFileName = BatchEngineTree.GetElement("file");
            Action action = new Action(PluginPath, new Manager(WorkspaceInfoPath, true), tr);
            action.Run(File.OpenRead(WorkspaceInfoPath + '/' + batchFileName), ListFilestream, WorkspaceInfoPath);
        }
    }
}
