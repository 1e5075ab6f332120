// Replacement for Mivavia.Taskrunner.Plugin.V1: the task runner's interfaces that a plug-in is
// written against.
using System.Collections.Generic;
using Mivavia.Fio;

namespace Mivavia.Taskrunner.Plugin.V1
{
    /// <summary>
    /// What the task runner hands a task: its log and its variables.
    /// </summary>
    public interface ISandbox
    {
        Mivavia.Logging.Manager GetLoggingManager();
        ITree GetVariable(string name);
    }

    /// <summary>
    /// How the task runner finds a plug-in's versions and takes an instance of one.
    /// </summary>
    public interface IPluginInfo
    {
        object GetInstance(int version);
        IList<int> GetVersionInfo(IList<int> versionList);
    }
}
