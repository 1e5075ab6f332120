/*
 * Works like the v2 pull with two additions. First, if the workspace holds installation.batch, it
 * is extracted into its own sub-workspace, and the image entries under import.containers of its
 * batch.yaml get the registry prefix. The batch engine then rebuilds it with the plugins
 * directory, and the new installation.batch is copied one level up before the sub-workspace
 * manager's Cleanup runs. Second, package images are pushed under a name where colons become
 * underscores, and podman runs only on Linux; on other systems package.yaml is still rewritten
 * without any push. The retag flag is only logged here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KubeOps.HubLib.Login;
using Mivavia.Archive;
using Mivavia.Fio;
using Mivavia.Logging;
using Mivavia.Project.BatchEngine;
using Mivavia.Workspace;

namespace KubeOps.SinaLib.Pull
{
    internal class PullV3
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        /// <summary>
        /// Same rule as in PullV2: null passes, and a leading '-', whitespace, quote or backslash
        /// fails, so each value stays one argument in the podman command string.
        /// </summary>
        private static bool IsSingleArgument(string value)
        {
            return value == null || (!value.StartsWith("-") && !value.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '\'' || c == '\\'));
        }

        public void run(string registry, Info WorkspaceInfo, string pluginPath, string saveloc, bool retag)
        {
            Log.Debug1("pull", "Retag " + retag + " Registry: " + registry);
            if (!registry.EndsWith("/"))
            {
                registry += "/";
            }
            string pkgFilePath = WorkspaceInfo.Path + "/package.yaml"; //path to package.yaml in the workspace
            string batchFile = WorkspaceInfo.Path + "/installation.batch"; 
            // The batch step runs before package.yaml is read and does not depend on it; a package
            // without installation.batch goes straight to the package.yaml rewrite.
            if (System.IO.File.Exists(batchFile))
            {
                var manager = new Mivavia.Workspace.Manager(WorkspaceInfo.Path, true);
                using var batchStream = System.IO.File.OpenRead(batchFile);
                // The batch archive is extracted under the name "installbatch"; batchInfo.Path is
                // where batch.yaml is read and where the rebuilt installation.batch is later taken
                // from.
                var batchInfo = manager.CreateAndExtractTgz("installbatch", batchStream);

                Log.Debug1("pull", "Workspace: batch" + batchInfo.Path);
                var batchYamlPath = batchInfo.Path + "/batch.yaml";
                IFile batchYamlFile = new Mivavia.Fio.File();
                batchYamlFile.Reader.Read(batchYamlPath);
                //check container includes
                if (batchYamlFile.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) is null)
                {
                    Log.Debug1("pull", "Property 'includes.containers' does not exist.");
                }
                else
                {
                    Log.Debug1("pull", "rewrite container includes");
                    ITree tree = batchYamlFile.Tree.GetSubTree("import.containers");    //read Ontnode containers
                    IList<string> allKeys = tree.GetAllKeys();
                    IList<string> keys = new List<string>();
                    // Same grouping as for package.yaml: keys are cut at the first dot, giving one
                    // entry per container.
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

                        // Unlike the package.yaml rewrite below, the image keeps any colon here,
                        // e.g. "reg.local/" plus "host:5000/app" stays "reg.local/host:5000/app".
                        imageString = registry + imageString; //new imageString
                        Log.Debug1("pull", "rewrite to: " + imageString);

                        //Write new ImageString in batch.yaml
                        batchYamlFile.Tree.SetElement(new[] { "import", "containers", keyOfContainer, "image" }, imageString);
                    }
                    // Written before the build step so the engine reads the rewritten batch.yaml.
                    batchYamlFile.Writer.Write(batchYamlPath, batchYamlFile.Tree);
                }
                //start BatchAction
                var pluginsDir = new DirectoryInfo(pluginPath);
                // The action gets the full plugins path, a workspace manager on the batch
                // workspace and a new Tree.
                var batchAction = new Mivavia.Project.BatchEngine.Action(pluginsDir.FullName, new Mivavia.Workspace.Manager(batchInfo.Path, true), new Tree());
                var batchActionStream = System.IO.File.OpenRead(batchYamlPath);
                batchAction.Build(batchActionStream);
                // Closed by hand because this stream has no using; Build has finished before its
                // output is copied below.
                batchActionStream.Close();
                // Copies the rebuilt installation.batch from the batch workspace one directory up,
                // overwriting any file of that name there.
                System.IO.File.Copy(batchInfo.Path + "/installation.batch", batchInfo.Path + "/../installation.batch", true);
                // Cleanup runs only after the copy, so the rebuilt file is already outside the
                // batch workspace.
                manager.Cleanup();
            }

            Log.Debug1("pull", "package.yaml registry retag");
            IFile pkgFile = new Mivavia.Fio.File();
            pkgFile.Reader.Read(pkgFilePath);
            //check container includes
            if (pkgFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) is null)
            {
                Log.Debug1("sina", "Property 'includes.containers' does not exist.");
            }
            else
            {
                Log.Debug1("pull", "rewrite container includes");
                ITree tree = pkgFile.Tree.GetSubTree("includes.containers");    //read Ontnode containers
                IList<string> allKeys = tree.GetAllKeys();
                IList<string> keys = new List<string>();
                PodmanManager podmanManager = new PodmanManager();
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
                    // Colons become underscores in the pushed name, e.g. registry "reg.local/" and
                    // image "host:5000/app" give "reg.local/host_5000/app", while the pull below
                    // uses the image unchanged.
                    var rewriteString = registry + imageString.Replace(":", "_");
                    // On other systems no podman command runs, yet the loop goes on and the image
                    // entry is still rewritten.
                    if (OperatingSystem.IsLinux())
                    {
                        if (podmanManager.CheckPodman())
                        {
                            if (!IsSingleArgument(imageString) || !IsSingleArgument(tagString))
                            {
                                Log.Warning("pull", "Invalid image reference: " + imageString + ":" + tagString);
                                // Returns before package.yaml is written, so entries already
                                // rewritten in memory are not saved, though their images were
                                // pushed.
                                return;
                            }
                            try
                            {
                                string podmanCommandPull = "pull " + imageString + ":" + tagString;
                                Log.Debug1("sina", podmanCommandPull);
                                string outputPull = podmanManager.RunProcessString("podman", @"pull " + imageString + ":" + tagString);
                                Log.Debug1("sina", outputPull);
                                // The format reuses {1} so source and target keep the same tag,
                                // e.g. "tag app:1.0 reg.local/app:1.0".
                                string podmanCommandTag = String.Format("tag {0}:{1} {2}:{1}", imageString, tagString, rewriteString);
                                Log.Debug1("sina", podmanCommandTag);
                                string outputTag = podmanManager.RunProcessString("podman", String.Format("tag {0}:{1} {2}:{1}",imageString,tagString,rewriteString));
                                Log.Debug1("sina", outputTag);
                                string podmanCommandPush = "push " + rewriteString + ":" + tagString;
                                Log.Debug1("sina", podmanCommandPush);
                                string outputPush = podmanManager.RunProcessString("podman", @"push " + rewriteString + ":" + tagString);

                                Log.Debug1("sina", outputPush);
                            }
                            catch (Exception e)
                            {
                                Log.Debug1("pull", "Podman response: " + e.Message);
                                // Rethrown as AppException with code 0, ending the loop and
                                // leaving package.yaml unwritten.
                                throw new AppException(0, e.Message);
                            }
                        }
                        else
                        {
                            Log.Warning("pull", "Podman installation required.");
                            return;
                        }
                    }
                    else
                    {
                        Log.Debug2("pull", "OS is not Linux, can't use PodMan");
                    }
                    Log.Debug1("pull", "Successfully pushed image " + imageString + ":" + tagString + " to " + registry);

                    Log.Debug1("pull", "rewrite to: " + imageString);
                    // Stores the underscore form, so the entry in package.yaml matches the name
                    // that was pushed.
                    pkgFile.Tree.SetElement(new[] { "includes", "containers", keyOfContainer, "image" }, rewriteString);
                }
                pkgFile.Writer.Write(pkgFilePath, pkgFile.Tree);

                if (pkgFile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) is not null)
                {
                    ITree filesTree = pkgFile.Tree.GetSubTree("includes.files");
                    IList<string> fileKeys = filesTree.GetAllKeys();
                    var filenames = new Dictionary<string, string>();
                    // Filenames become archive entry names mapped to workspace paths; a duplicate
                    // name makes Dictionary.Add throw.
                    foreach (string key in fileKeys)
                    {
                        string filename = filesTree.GetElement(key);
                        filenames.Add(filename, WorkspaceInfo.Path + Path.DirectorySeparatorChar + filename);
                    }
                    Tgz.Compress(WorkspaceInfo.Path + Path.DirectorySeparatorChar + "package.download", filenames);
                    // Overwrites the save location, the archive path that Pull passed in.
                    System.IO.File.Copy(Path.Combine(WorkspaceInfo.Path, "package.download"), saveloc, true);
                }
            }
        }
    }
}
