using System.Collections.Generic;
using System.IO;

using Mivavia.Workspace;
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;
using File = System.IO.File;

namespace KubeOps.SinaLib
{
    class Update
    {
        /// <summary>
        /// Update information to KubeOps API Version v4.
        /// </summary>
        /// <param name="WorkspaceInfoPath">Path where the package.yaml lives.</param>
        /// <param name="PackageTree">Tree Information from package.yaml.</param>
        /// <param name="PluginPath">Absolut Path to the plugin root folder.</param>
        /// <param name="SinaPath">Absolut Path to the sina root folder.</param>
        /// <param name="ListFilestream">List of all required FileStreams.</param>
        public void APIV4(
            string WorkspaceInfoPath,
            ITree PackageTree,
            string PluginPath,
            string SinaPath,
            List<FileStream> ListFilestream,
            string nameSpace,
            string Deploymentname
        )
        {
            // These options are given to the batch engine; the working path ends with "/" so it
            // can be joined directly to file names.
            Tree optionSpace = new Tree();
            optionSpace.SetElement("abspluginpath", PluginPath);
            optionSpace.SetElement("absworkingpath", WorkspaceInfoPath + "/");
            optionSpace.SetElement("absconfigpath", SinaPath);
            optionSpace.SetElement("absconfigfilepath", Path.Combine(SinaPath, "config.yaml"));
            optionSpace.SetElement("namespace", nameSpace);
            // Only v4 packages are accepted; any other or missing apiversion stops the update
            // before any batch step runs.
            if (PackageTree.GetElement("apiversion") != "mivavia/kubeops/sina/package/v4")
            {
                throw new AppException(0, $"Cannot update package. Package needs apiversion: {"mivavia/kubeops/sina/package/v4"}. Package apiversion is {PackageTree.GetElement("apiversion")}.");
            }
            // The deployment name is required even though it is not put into the option tree
            // passed to the batch run.
            if(Deploymentname == null) {
                throw new AppException(0, "Package cannot be updated because of missing required option --dname.");

            }
            // Workspace case with BatchFile
            ITree updateBatchEngine = PackageTree.GetSubTree("update.batchengine");
            string updateBatchFile = updateBatchEngine.GetElement("file");
            var workspaceManager = new Manager(WorkspaceInfoPath, true);

            Action action = new Action(PluginPath, workspaceManager, optionSpace);
            // The batch file named in update.batchengine.file is opened relative to the workspace
            // folder.
            action.Run(File.OpenRead(WorkspaceInfoPath + "/" + updateBatchFile), ListFilestream, WorkspaceInfoPath);

        }
    }
}
