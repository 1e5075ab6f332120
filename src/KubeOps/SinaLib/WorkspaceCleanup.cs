using System.IO;
using Mivavia.Logging;

namespace KubeOps.SinaLib
{
    public class WorkspaceCleanup
    {
        public static Manager Log = Manager.Instance;

        /// <summary>
        /// Pre clean up workspaces.
        /// </summary>
        /// <param name="path">Absolut Path of @workspaceVersionItem.tmp/@deploymentoption folders</param>
        /// <param name="housekeeping">Flag declared if housekeeping should be active.</param>
        public static void PreCleanup(string path, bool housekeeping)
        {
            // With housekeeping off nothing is deleted, even if the folder holds old workspaces.
            if(housekeeping) {
                Log.Debug1("default", "Pre cleanup workspaces.");
                // clean up old workspaces
                string[] subdirectoryEntries = Directory.GetDirectories(path);
                foreach (var subdirectory in subdirectoryEntries)
                {
                    Directory.Delete(subdirectory, true);
                    Log.Debug3("default", "Cleaned up " + subdirectory);
                }
            }

        }
    }
}
