/*
 * Plugin entry point that reports the supported API versions and returns the matching
 * implementation object.
 */
using System;
using System.Collections.Generic;
using KubeOps.SinaLib;
using Mivavia.Taskrunner.Plugin.V1;

namespace KubeOps.Plugin
{
    public class Info : IPluginInfo
    {
        public object GetInstance(int version)
        {
            // Only version 1 is known, and it gives a new V1 object on each call; any other number
            // throws.
            switch (version)
            {
                case 1:
                    return new V1();
                default:
                    throw new Exception(String.Format("Plugin SinaPlugin APIVersion not supported: {0}", version));
            }
        }

        /// <summary>
        /// Appends 1 to the caller's list and returns that same list, so two calls add 1 twice.
        /// </summary>
        public IList<int> GetVersionInfo(IList<int> versionList)
        {
            versionList.Add(1);

            return versionList;
        }
    }
}
