/*
 * Updates an existing deployment through the ISina library, following the same steps as Delete.
 * Run reads sourcePath, sourceRegistry and deploymentName as required and returns false if any is
 * absent. It keeps defaults for userHub, nameSpace, values and local. A local source is copied
 * into the current working directory before lib.Update is called with the values list converted to
 * strings. The "update" element of the response is logged, and exceptions from the call are logged
 * and give false.
 */
using KubeOps.SinaLib;
using Mivavia.Taskrunner.Plugin.V1;
using System.IO;
using System.Collections.Generic;
using System;
using Mivavia.Fio;

namespace KubeOps.Plugin
{
    class Update
    {
        private ISina lib;

        public Update(ISina lib)
        {
            this.lib = lib;
        }

        public bool Run(ISandbox sandbox, ITree sinaTree)
        {
            string sourcePath = "";
            string sourceRegistry = string.Empty;
            // When their keys are absent, an empty userHub and a null namespace are passed on to
            // the library unchanged.
            string userHub = "";
            string deploymentName = "";
            string namespaceName = null;
            bool isLocal = false;
            IList<object> values = new List<object>();

            // mandatory parameters
            try { sourcePath = sinaTree.GetElement("sourcePath"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Update", "Could not find required parameter sourcePath", false); return false; }

            // optional parameters
            try { userHub = sinaTree.GetElement("userHub"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug2("Update", "Parameter userHub not set, defaulted to false", false); }

            // mandatory parameters
            try { sourceRegistry = sinaTree.GetElement("sourceRegistry"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Update", "Could not find required parameter sourceRegistry", false); return false; }

            // mandatory parameters
            try { deploymentName = sinaTree.GetElement("deploymentName"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Update", "Could not find required parameter deploymentName", false); return false; }

            // optional parameters
            try { namespaceName = sinaTree.GetElement("nameSpace"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug2("Update", "Parameter nameSpace not set, defaulted to null", false); }

            // optional parameters
            try { values = sinaTree.GetList("values"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug2("Update", "Parameter values not set, defaulted to null", false); }

            // optional parameters
            try { isLocal = sinaTree.GetElement("local"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'values' not set. Using default value null.", false); }

            // For example, "charts/app.tgz" run from "/work" becomes "/work/app.tgz", overwriting
            // any file of that name there.
            if (isLocal)
            {
                string path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), System.IO.Path.GetFileName(sourcePath));
                // Not inside a try, so a missing source file throws out of Run rather than
                // returning false. A source already in the working folder stays where it is.
                if (System.IO.Path.GetFullPath(sourcePath) != path)
                    System.IO.File.Copy(sourcePath, path, true);
                sourcePath = path;
            }

            try
            {
                // If the values conversion fails it gives null, and that null goes to lib.Update
                // as it is.
                ITree response = lib.Update(sourcePath, sourceRegistry, DynamicListToStringArray(values),
                                            isLocal, userHub, deploymentName, namespaceName);

                sandbox.GetLoggingManager().Info("default", (string)response.GetElement("update"), false);
            }
            catch (System.Exception e) { sandbox.GetLoggingManager().Error("default", e.Message, false); return false; }

            return true;
        }

        /// <summary>
        /// Same conversion as in Install: each element goes through its own ToString, so [2, false]
        /// gives ["2", "False"]. A null list or a null element makes the result null rather than
        /// partial.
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
