/*
 * Logs in through the ISina library with credentials looked up in the sandbox's "config" variable.
 * The task names the variables that hold the user and the password, and their paths are rewritten
 * before the lookup.
 */
using KubeOps.SinaLib;
using Mivavia.Taskrunner.Plugin.V1;
using Mivavia.Fio;
using System;

namespace KubeOps.Plugin
{
    public class Login
    {
        private ISina lib;

        public Login(ISina lib)
        {
            this.lib = lib;
        }

        /// <summary>
        /// Returns whether login succeeded; every failure is logged and returns false.
        /// </summary>
        public bool Run(ISandbox sandbox, ITree sinaTree)
        {
            // A missing key, a failed lookup and a throwing lib.Login all end in the same generic
            // message; the actual cause is not logged.
            try
            {

                // mandatory Values
                string userVar = sinaTree.GetElement("userVar");
                // Every "values" in the name becomes "mergedFioFiles", so "values.user" is looked
                // up as "mergedFioFiles.user" in the config tree.
                string userKey = userVar.Replace("values", "mergedFioFiles");
                ITree mergedFioFiles = sandbox.GetVariable("config");
                string user = mergedFioFiles.GetElement(userKey);

                string passwordVar = sinaTree.GetElement("passwordVar");
                string passwordKey = passwordVar.Replace("values", "mergedFioFiles");
                string password = mergedFioFiles.GetElement(passwordKey);

                lib.Login(user, password);
                return true;
            }
            catch (Exception)
            {
                sandbox.GetLoggingManager().Error("default", "Login failed. Please use a valid user/password variable for your values.", false);
                return false;
            }
        }
    }
}
