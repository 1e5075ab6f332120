/*
 * Removes a deployed package. It first checks that the package declares the v4 package API and
 * that a deployment name was given. It then runs the package's delete batch through the batch
 * engine with a tree of path and namespace values. Finally it asks the storage under SinaPath to
 * delete the named deployment.
 */
using Mivavia.Fio;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;
using System;
using System.Collections.Generic;
using System.IO;
using Action = Mivavia.Project.BatchEngine.Action;
using File = System.IO.File;

namespace KubeOps.SinaLib
{
    class Delete
    {
        public void APIV4(string WorkspaceInfoPath, ITree PackageTree, string PluginPath, string SinaPath, List<FileStream> ListFilestream, string nameSpace, string Deploymentname)
        {
            // Variables handed to the batch run: the plugin, working and config paths, the
            // config.yaml inside SinaPath, and the target namespace.
            Tree tr = new Tree();
            Storage SinaStorage = new Storage(SinaPath);
            SinaStorage.GetDeploymentByDeploymentname(Deploymentname);

            tr.SetElement("abspluginpath", PluginPath);
            tr.SetElement("absworkingpath", WorkspaceInfoPath + '/');
            tr.SetElement("absconfigpath", SinaPath);
            tr.SetElement("absconfigfilepath", Path.Combine(SinaPath, "config.yaml"));
            tr.SetElement("namespace", nameSpace);
          
            var package_api_vorausetzung = "mivavia/kubeops/sina/package/v4";
            // Only an exact match of apiversion is accepted, and any other value stops the delete
            // before any batch runs.
            if (PackageTree.GetElement("apiversion") != package_api_vorausetzung)
            {
                throw new AppException(0,
                    String.Format("Cannot delete package. Package needs apiversion: {0}. Package apiversion is {1}.",
                     package_api_vorausetzung, PackageTree.GetElement("apiversion")));
            }
            if (Deploymentname == null)
            {
                throw new AppException(0, "Package cannot be deleted because of missing required option --dname.");
            }

            // The batch file name comes from delete.batchengine.file and is resolved relative to
            // WorkspaceInfoPath.
            ITree BatchEngineTree = PackageTree.GetSubTree("delete.batchengine");
            string batchFileName = BatchEngineTree.GetElement("file");
            Action action = new Action(PluginPath, new Manager(WorkspaceInfoPath, true), tr);
            action.Run(File.OpenRead(WorkspaceInfoPath + '/' + batchFileName), ListFilestream, WorkspaceInfoPath);
            // Reached only when Run returns without throwing, so a failed delete batch leaves the
            // deployment in storage.
            SinaStorage.DeleteDeployment(Deploymentname);
        }
    }
}
