/*
 * Installs a package through the ISina library, using parameters from a run configuration tree.
 * Execute reads the keys and returns false only when sourcePath or sourceRegistry cannot be read;
 * the other keys keep their initial values. With local set, the source file is first copied into
 * the current working directory. DynamicListToStringArray turns the values list into strings
 * before lib.Install is called, and the "install" element of the response is logged.
 */
using Mivavia.Taskrunner.Plugin.V1;
using System;
using System.Collections.Generic;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace KubeOps.Plugin
{
    public class Install
    {
        private ISina lib;

        public Install(ISina lib)
        {
            this.lib = lib;
        }

        public bool Execute(ISandbox sandbox, ITree runConfiguration)
        {
            // Get all imported values from runConfiguration
            // mandatory value
            string sourcePath = string.Empty;
            // mandatory value
            string sourceRegistry = string.Empty;
            // optional value
            string userHub = string.Empty;
            // optional value (can be null)
            string deploymentName = null;
            // optional value (can be null)
            string namespaceName = null;
            // optional value
            Boolean isLocal = false;
            // Starts empty, so an absent values key still gives an empty string array rather than
            // null.
            IList<Object> values = new List<Object>();

            sandbox.GetLoggingManager().Debug3("default", "Install: read all keys", false);

            // Set sourcePath - mandatory argument
            try { sourcePath = runConfiguration.GetElement("sourcePath"); }
            catch (Exception) { sandbox.GetLoggingManager().Error("default", "Unable to read the value of sourcePath.", false); return false; }

            // Set sourceRegistry - mandatory argument
            try { sourceRegistry = runConfiguration.GetElement("sourceRegistry"); }
            catch (Exception) { sandbox.GetLoggingManager().Error("default", "Unable to read the value of sourceRegistry.", false); return false; }

            // Set deploymentName - optional
            try { deploymentName = runConfiguration.GetElement("deploymentName"); }
            catch (Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'deploymentName' not set. Using packageName as default value.", false); }

            // Set namespaceName - optional
            try { namespaceName = runConfiguration.GetElement("nameSpace"); }
            catch (Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'namespaceName' not set. Using default value 'default'.", false); }

            // Set userHub - optional
            try { userHub = runConfiguration.GetElement("userHub"); }
            catch (Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'userHub' not set. Using default value 'false'.", false); }

            // Set values - optional
            try { values = runConfiguration.GetList("values"); }
            catch (Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'values' not set. Using default value null.", false); }

            // Set local - optional, defaults to false
            try { isLocal = runConfiguration.GetElement("local"); }
            catch (Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'values' not set. Using default value null.", false); }

            sandbox.GetLoggingManager().Debug3("default", "Install: finished reading all keys", false);

            ITree response;

            // sourcePath is reduced to its file name and placed under the current directory. For
            // example, "/tmp/pkg/app.tgz" run from "/work" becomes "/work/app.tgz", copied with
            // overwrite unless it already resolves to that path.
            if (isLocal)
            {
                string path = Path.Combine(Directory.GetCurrentDirectory(), Path.GetFileName(sourcePath));
                // A source already in the working folder stays where it is.
                if (Path.GetFullPath(sourcePath) != path)
                    System.IO.File.Copy(sourcePath, path, true);
                sourcePath = path;
            }

            // Any exception from lib.Install, or from reading and casting the "install" element,
            // is logged by its message only and ends the run with false.
            try
            {
                response = lib.Install(sourcePath, sourceRegistry, DynamicListToStringArray(values),
                                                    isLocal, userHub, deploymentName, namespaceName);

                sandbox.GetLoggingManager().Info("default", (string)response.GetElement("install"), false);
            }
            catch (Exception e) { sandbox.GetLoggingManager().Error("default", e.Message, false); return false; }

            return true;
        }

        /// <summary>
        /// Converts each element with its own ToString through dynamic dispatch, so [3, true, "a"]
        /// gives ["3", "True", "a"]. A null list or a null element throws inside the try, and the
        /// whole result then becomes null instead of a partial array.
        /// </summary>
        private string[] DynamicListToStringArray(IList<Object> list)
        {
            try
            {
                string[] _result = new string[list.Count];
                int _pos = 0;

                foreach (dynamic _curr in list)
                    _result[_pos++] = _curr.ToString();

                return _result;
            }
            catch (Exception) { return null; }
        }
    }
}
