/*
 * Removes a deployment through the ISina library, using task parameters read from a configuration
 * tree. Run first collects the parameters. It returns false when sourcePath, sourceRegistry or
 * deploymentName is absent, and keeps its defaults for userHub, nameSpace, values and local. When
 * local is set, the source file is copied into the current working directory and the copy's path
 * is passed on. The library's answer under "delete" is logged, and any exception from that call is
 * logged and turns into false.
 */
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Taskrunner.Plugin.V1;
using System.IO;
using System.Collections.Generic;

namespace KubeOps.Plugin
{
    class Delete
    {
        /// <summary>
        /// The library that performs the delete; the caller supplies it through the constructor and
        /// it is never replaced.
        /// </summary>
        private ISina lib;

        public Delete(ISina lib)
        {
            this.lib = lib;
        }

        public bool Run(ISandbox sandbox, ITree sinaTree)
        {
            // Defaults used when optional keys are missing: an empty userHub, a null namespace, an
            // empty values list and false for local.
            string sourcePath = "";
            string sourceRegistry = string.Empty;
            string userHub = "";
            string deploymentName = "";
            string namespaceName = null;
            bool isLocal = false;
            IList<object> values = new List<object>();


            // mandatory parameters
            try { sourcePath = sinaTree.GetElement("sourcePath"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Delete", "Could not get required parameter sourcePath", false); return false; }

            // optional parameters
            try { userHub = sinaTree.GetElement("userHub"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug2("Delete", "Parameter userHub not set, defaulted to false", false); }

            // mandatory parameters
            try { sourceRegistry = sinaTree.GetElement("sourceRegistry"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Delete", "Could not get required parameter sourceRegistry", false); return false; }

            // mandatory parameters
            try { deploymentName = sinaTree.GetElement("deploymentName"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Delete", "Could not get required parameter deploymentName", false); return false; }

            // optional parameters
            try { namespaceName = sinaTree.GetElement("nameSpace"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Error("Delete", "Parameter nameSpace not set, defaulted to null", false); }

            // optional parameters
            try { values = sinaTree.GetList("values"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug2("Delete", "Parameter values not set, defaulted to null", false); }

            // optional parameters
            try { isLocal = sinaTree.GetElement("local"); }
            catch (System.Exception) { sandbox.GetLoggingManager().Debug1("default", "Key 'values' not set. Using default value null.", false); }

            if (isLocal)
            {
                // Example: sourcePath "charts/app.tgz" run from "/work" gives "/work/app.tgz". The
                // file is copied there, overwriting any existing file, and the library then sees
                // that path.
                string path = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), System.IO.Path.GetFileName(sourcePath));
                // A source already in the working folder stays where it is.
                if (System.IO.Path.GetFullPath(sourcePath) != path)
                    System.IO.File.Copy(sourcePath, path, true);
                sourcePath = path;
            }

            // lib.Delete gets values as a string array and the other parameters as read. A missing
            // or non-string "delete" element also fails inside this try and is reported like a
            // library error.
            try
            {
                ITree response = lib.Delete(sourcePath, sourceRegistry, V1.DynamicListToStringArray(values),
                                            isLocal, userHub, deploymentName, namespaceName);

                sandbox.GetLoggingManager().Info("default", (string)response.GetElement("delete"), false);
            }
            catch (System.Exception e) { sandbox.GetLoggingManager().Error("default", e.Message, false); return false; }

            return true;
        }
    }
}
