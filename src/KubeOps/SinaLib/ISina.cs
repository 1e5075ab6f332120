/*
 * Declares the jobs that V1 passes to its install, update, delete and login tasks through one
 * shared SinaLib, and each job returns a result tree.
 */
namespace KubeOps.SinaLib
{
    /// <summary>
    /// The library's jobs that the task-runner plug-in calls.
    /// </summary>
    public interface ISina
    {
        /// <summary>
        /// Install, Update and Delete take the same parameters, and a caller that leaves out the
        /// last three passes "public" as hub and null for deploymentName and nameSpace.
        /// </summary>
        Mivavia.Fio.ITree Install(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null);
        Mivavia.Fio.ITree Update(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null);
        Mivavia.Fio.ITree Delete(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null);
        Mivavia.Fio.ITree Login(string user, string password);
    }
}
