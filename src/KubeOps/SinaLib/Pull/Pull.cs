/*
 * Reads a package archive into a workspace named "package", takes the apiversion from its
 * package.yaml and hands the extracted workspace to the pull routine for that version. That
 * routine rewrites container references toward the target registry. The archive path is passed on
 * as the save location, so a version routine may write a repacked package back over it.
 */
using System;
using System.IO;
using Mivavia.Archive;
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Workspace;

namespace KubeOps.SinaLib.Pull
{
    internal class Pull
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        public void Run(string tgzPath, Mivavia.Workspace.Manager workspaceManager, bool housekeeping, string pluginPath, string registry, bool retag)
        {
            // The using declaration keeps this stream open until Run returns, not just until
            // extraction ends.
            using var fileStream = System.IO.File.OpenRead(tgzPath);
            var workspaceInfo = workspaceManager.CreateAndExtractTgz("package", fileStream);
            IFile pkgFile = new Mivavia.Fio.File();
            pkgFile.Reader.Read(workspaceInfo.Path + "/package.yaml", "yaml");
            string version = pkgFile.Tree.GetElement("apiversion");

            Log.Debug1("pull", "Package " + tgzPath + " has API-Version: " + version);

            // Both v2 names go to PullV2, which takes no retag flag; v3 and v4 pass retag along,
            // and any value not listed here ends in AppException 700.
            switch (version)
            {
                case "mivavia/kubeops/sina/package/v2":
                    {
                        PullV2 pullv2 = new PullV2();
                        pullv2.run(registry, workspaceInfo, pluginPath, tgzPath);
                        break;
                    }
                case "mivavia/sina/package/v2":
                    {
                        PullV2 pullv2 = new PullV2();
                        pullv2.run(registry, workspaceInfo, pluginPath, tgzPath);
                        break;
                    }
                case "mivavia/kubeops/sina/package/v3":
                    {
                        PullV3 pullv3 = new PullV3();
                        pullv3.run(registry, workspaceInfo, pluginPath, tgzPath, retag);
                        break;
                    }
                case "mivavia/kubeops/sina/package/v4":
                    {
                        PullV4 pullv4 = new PullV4();
                        pullv4.run(registry, workspaceInfo, pluginPath, tgzPath, retag);
                        break;
                    }
                default:
                    throw new AppException(700, "invalid apiversion from package.yaml");
            }
        }
    }
}
