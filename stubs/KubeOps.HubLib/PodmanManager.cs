// Replacement for the hub client's KubeOps.HubLib.Login.PodmanManager: runs the container tool.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace KubeOps.HubLib.Login
{
    public class PodmanManager
    {
        /// <summary>
        /// True when podman can be run.
        /// </summary>
        public bool CheckPodman()
        {
            try
            {
                RunProcessString("podman", "--version");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the program and returns what it printed; a non-zero exit throws with its error output.
        /// </summary>
        public string RunProcessString(string file, string arguments)
        {
            var startInfo = new ProcessStartInfo(file, arguments)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception(error.Result);
                }
                return output;
            }
        }
    }
}
