/*
 * Copies each container image named under includes.containers of package.yaml to the target
 * registry with podman (pull, tag under the registry prefix, push) and rewrites the image entry to
 * the prefixed name. The updated package.yaml is written once every container is done. If includes
 * also lists files, those files are packed into package.download, which is then copied over the
 * save location. A missing podman or an image or tag that fails the argument check logs a warning
 * and returns before package.yaml is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KubeOps.HubLib.Login;
using Mivavia.Archive;
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Workspace;

namespace KubeOps.SinaLib.Pull
{
    internal class PullV2
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        /// <summary>
        /// Accepts null, and otherwise only values that cannot split into several arguments or read
        /// as an option in the podman argument string: no leading '-', no whitespace, quotes or
        /// backslash. For example "nginx" passes, while "nginx latest" and "--rm" fail.
        /// </summary>
        private static bool IsSingleArgument(string value)
        {
            return value == null || (!value.StartsWith("-") && !value.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '\'' || c == '\\'));
        }

        public void run(string registry, Info WorkspaceInfo, string pluginPath, string saveloc)
        {
            // The trailing slash lets the registry be joined directly to the image name, e.g.
            // "reg.local" and "lib/nginx" give "reg.local/lib/nginx".
            if (!registry.EndsWith("/"))
            {
                registry += "/";
            }
            string pkgFilePath = WorkspaceInfo.Path + "/package.yaml"; //path to package.yaml in the workspace
            //Write new ImageString in package.yaml
            Log.Debug1("pull", "package.yaml registry retag");
            IFile pkgFile = new Mivavia.Fio.File();
            pkgFile.Reader.Read(pkgFilePath);
            // Matches any key under includes that contains the text "containers", not only an
            // exact key.
            if (pkgFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) is null)
            {
                Log.Debug1("pull", "Property 'includes.containers' does not exist.");
            }
            else
            {
                Log.Debug1("pull", "rewrite container includes");
                ITree tree = pkgFile.Tree.GetSubTree("includes.containers");    //read Ontnode containers
                IList<string> allKeys = tree.GetAllKeys();
                IList<string> keys = new List<string>();
                PodmanManager podmanManager = new PodmanManager();
                // Keys are cut at the first dot to get one name per container, so "web.image" and
                // "web.tag" both yield "web", which is added only once.
                for (int i = 0; i < allKeys.Count; i++)
                {
                    string[] keyPieces = allKeys[i].Split('.');
                    string container = keyPieces[0];
                    if (!keys.Contains(container)) keys.Add(container);
                }
                foreach (string keyOfContainer in keys)
                {
                    string imageString = tree.GetSubTree(keyOfContainer).GetElement("image");
                    string tagString = tree.GetSubTree(keyOfContainer).GetElement("tag");
                    Log.Debug1("pull", "from: " + imageString);
                    var rewriteString = registry + imageString;
                    // Podman is checked per container; if it is missing, pushes already made stay
                    // done but package.yaml on disk is not changed.
                    if (podmanManager.CheckPodman())
                    {
                        if (!IsSingleArgument(imageString) || !IsSingleArgument(tagString))
                        {
                            Log.Warning("pull", "Invalid image reference: " + imageString + ":" + tagString);
                            return;
                        }
                        try
                        {
                            string podmanCommandPull = "pull " + imageString + ":" + tagString;
                            Log.Debug1("sina", podmanCommandPull);
                            string outputPull = podmanManager.RunProcessString("podman", @"pull " + imageString + ":" + tagString);
                            Log.Debug1("sina", outputPull);
                            string podmanCommandTag = "tag " + imageString + ":" + tagString + " " + rewriteString + ":" + tagString;
                            Log.Debug1("sina", podmanCommandTag);
                            string outputTag = podmanManager.RunProcessString("podman", @"tag " + imageString + ":" + tagString + " " + rewriteString + ":" + tagString);
                            Log.Debug1("sina", outputTag);
                            string podmanCommandPush = "push " + rewriteString + ":" + tagString;
                            Log.Debug1("sina", podmanCommandPush);
                            string outputPush = podmanManager.RunProcessString("podman", @"push " + rewriteString + ":" + tagString);

                            Log.Debug1("sina", outputPush);
                        }
                        catch (Exception e)
                        {
                            Log.Debug1("pull", "Podman response: " + e.Message);
                            // The podman error is logged and rethrown as AppException with code 0,
                            // so the remaining containers are skipped.
                            throw new AppException(0, e.Message);
                        }
                    }
                    else
                    {
                        Log.Warning("pull", "Podman installation required.");
                        return;
                    }
                    Log.Debug1("pull", "Successfully pushed image " + imageString + ":" + tagString + " to " + registry);

                    Log.Debug1("pull", "rewrite to: " + imageString);
                    // Only the image entry changes; the tag stays as it was, and the pushed
                    // reference is the rewritten image with that tag.
                    pkgFile.Tree.SetElement(new[] { "includes", "containers", keyOfContainer, "image" }, rewriteString);
                }
                // Written before the files step, so if package.yaml is listed among the files, the
                // packed archive carries the rewritten version.
                pkgFile.Writer.Write(pkgFilePath, pkgFile.Tree);

                if (pkgFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) is not null)
                {
                    ITree filesTree = pkgFile.Tree.GetSubTree("includes.files");
                    IList<string> fileKeys = filesTree.GetAllKeys();
                    var filenames = new Dictionary<string, string>();
                    // Each entry maps the name stored in the archive to its path in the workspace;
                    // a filename listed twice makes Dictionary.Add throw.
                    foreach (string key in fileKeys)
                    {
                        string filename = filesTree.GetElement(key);
                        filenames.Add(filename, WorkspaceInfo.Path + Path.DirectorySeparatorChar + filename);
                    }
                    Tgz.Compress(WorkspaceInfo.Path + Path.DirectorySeparatorChar + "package.download", filenames);
                    // Overwrites the save location, which Pull passes as the original archive
                    // path.
                    System.IO.File.Copy(Path.Combine(WorkspaceInfo.Path, "package.download"), saveloc, true);
                }
            }
        }
    }
}
