/*
 * Prepares a package workspace for upload by pointing its container images at a target registry,
 * then archiving its files. Both entry points rewrite image references in each batch package's
 * batch.yaml by prefixing the registry. They rebuild that batch with the plugin-driven batch
 * engine and copy the rebuilt package one directory up. Then they rewrite package.yaml and, on
 * Linux only, pull, tag and push each image with podman. Last, they pack the files listed under
 * includes.files into package.upload. APIV3 handles installation.batch inline, while APIV4 runs
 * the shared retagBatchYaml helper for three batch kinds and first checks required package.yaml
 * fields; the logger is the only state shared between calls.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using KubeOps.HubLib.Login;
using Mivavia.Archive;
using Mivavia.Fio;
using static System.IO.Path;
using static System.Linq.Enumerable;
using static System.Runtime.InteropServices.OSPlatform;
using static System.Runtime.InteropServices.RuntimeInformation;
using Mivavia.Project.BatchEngine;
using System;
using File = System.IO.File;

namespace KubeOps.SinaLib.PushLogic
{
    public class Push
    {
        /// <summary>
        /// Singleton logger; every method writes its trace lines to it, under the "push" or "sina"
        /// category.
        /// </summary>
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;
        
        public Push()
        {
        }

        /// <summary>
        /// Runs the push preparation for only the installation batch and package.yaml, and returns
        /// the path of package.upload inside the workspace. The returned path is built even when no
        /// archive is written, which happens when package.yaml has no files key under includes.
        /// </summary>
        public String APIV3( String PushWorkspaceInfoPath, String Registry, String PluginPath)
        {
            //push
            Log.Debug1("push", "Workspace: batch" + PushWorkspaceInfoPath);
            // The path is formed with a literal '/' separator, while the archive paths later in
            // this method use DirectorySeparatorChar.
            string pushPackage = PushWorkspaceInfoPath + "/package.yaml";
            
            Log.Debug1("push", "batch.yaml registry retag");

            var batchPath = PushWorkspaceInfoPath + "/installation.batch";
            
            // A missing installation.batch is not an error: the whole batch step is skipped and
            // processing goes straight on to package.yaml.
            if (File.Exists(batchPath)) 
            {
                var ws = new Mivavia.Workspace.Manager(PushWorkspaceInfoPath);
                using var batchStream = File.OpenRead(batchPath);
                // The installation batch is a tgz archive; it is unpacked into a sub-workspace
                // named "installbatch", and workspaceInfo.Path is where its contents, including
                // batch.yaml, end up.
                var workspaceInfo = ws.CreateAndExtractTgz("installbatch", batchStream);
                Log.Debug1("push", "Workspace: batch" + workspaceInfo.Path);
            
                var batchFilePath = workspaceInfo.Path + "/batch.yaml";
                IFile batchData = new Mivavia.Fio.File();
            
                batchData.Reader.Read(batchFilePath); 
            
                // If property containers does not exist
                if (batchData.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                {
            
                    Log.Debug1("sina","Property 'includes.containers' does not exist.");
                }
                // Else rewrite all container images
                else
                {
                    Log.Debug1("sina","rewrite container includes");

                    var containers = batchData.Tree.GetSubTree("import.containers");
                    var keys = containers.GetAllKeys();
                
                    // Keys come back as dotted paths, so each container shows up once per
                    // property. For example, "nginx.image", "nginx.tag" and "redis.image" collapse
                    // to ["nginx", "redis"], kept in first-seen order.
                    IList<String> keysOnce = new List<string>();
                
                    for (int i = 0; i < keys.Count; i++)
                    {
                        var strings = keys[i].Split('.');
                        string keyOnce = strings[0];    // nginx.image  => only  containerName
                    
                        if (!keysOnce.Contains(keyOnce)) keysOnce.Add(keyOnce);
                    }
                
                    foreach (String keyOnce in keysOnce)
                    {
                        String imageValue = containers.GetSubTree(keyOnce).GetElement("image");
                        String tagValue = containers.GetSubTree(keyOnce).GetElement("tag");
                        
                        //retag batch.yaml image entries
                        Log.Debug1("sina","from: " + imageValue);
                        // Plain string concatenation with no separator. With Registry "myreg" and
                        // image "/nginx" the batch entry becomes "myreg/nginx"; nothing is pulled
                        // or pushed for batch entries.
                        imageValue = Registry + imageValue;
                        Log.Debug1("sina","rewrite to: " + imageValue);

                        batchData.Tree.SetElement("import", "containers", keyOnce, "image", imageValue);
                    }
                    // The rewritten tree has to be on disk before the batch engine reads
                    // batch.yaml below, or the rebuilt batch would still reference the old images.
                    batchData.Writer.Write(batchFilePath, batchData.Tree);
                }

                // The engine gets the plugin path, a workspace manager rooted at the extracted
                // batch, and a fresh empty tree; Build then consumes the rewritten batch.yaml from
                // a stream.
                Mivavia.Project.BatchEngine.Action action =
                    new Mivavia.Project.BatchEngine.Action(PluginPath, new Mivavia.Workspace.Manager(workspaceInfo.Path),
                        new Mivavia.Fio.Tree());
                    
                using var batchFileStream = File.OpenRead(batchFilePath);
                action.Build(batchFileStream);
                // Closing here releases batch.yaml before the copy and cleanup, instead of when
                // the using scope ends.
                batchFileStream.Close();
                        
                //replace installation.batch in workspace
                File.Copy(workspaceInfo.Path + "/installation.batch", 
                    workspaceInfo.Path + "/../installation.batch", true);
            
                //clean up workspace
                ws.Cleanup();
            }

            //push
            Log.Debug1("push", "package.yaml registry retag");

            IFile pushData = new Mivavia.Fio.File();
            // package.yaml is read unconditionally, so a workspace without it fails here whether
            // or not a batch was processed.
            pushData.Reader.Read(pushPackage);

            // If property containers does not exist
            if (pushData.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                Log.Debug1("sina","Property 'includes.containers' does not exist.");
            }
            // Else tag and push all container files
            else
            {

                Log.Debug1("sina","rewrite container includes");

                var containers = pushData.Tree.GetSubTree("includes.containers");
                var keys = containers.GetAllKeys();
                
                // Same de-duplication as for batch.yaml: the first dotted segment of each key
                // names one container.
                IList<String> keysOnce = new List<string>();
                
                for (int i = 0; i < keys.Count; i++)
                {
                    
                    var strings = keys[i].Split('.');
                    string keyOnce = strings[0];    // nginx.image  => only nginx
                    System.Console.WriteLine("keyOnce: " + keyOnce);
                    
                    if (!keysOnce.Contains(keyOnce)) keysOnce.Add(keyOnce);
                }
                
                // One podman helper is shared by every container in the loop; the podman check
                // runs again for each container.
                var podmanManager = new PodmanManager();
                
                foreach (String keyOnce in keysOnce)
                {
                    String imageValue = containers.GetSubTree(keyOnce).GetElement("image");
                    String tagValue = containers.GetSubTree(keyOnce).GetElement("tag");
                    
                    Log.Debug1("sina","from: " + imageValue);

                    // Unlike the batch entries, the original imageValue is still kept here,
                    // because the pull and tag commands need the source name. With Registry
                    // "myreg", image "/nginx" and tag "1.25", podman pulls "/nginx:1.25", tags it
                    // "myreg/nginx:1.25" and pushes that.
                    string newImageValue = Registry + imageValue;      //no slash because imageValue starts with slash
                    System.Console.WriteLine("Registry: " + Registry);
                    System.Console.WriteLine("newImageValue: " + newImageValue);

                    // On any other platform the podman steps are skipped entirely, yet
                    // package.yaml is still rewritten to the new image name below.
                    if (IsOSPlatform(Linux))
                    {
                        if (podmanManager.CheckPodman())
                        {
                            try
                            {
                                string logReportPull = "pull " + imageValue + ":" + tagValue;
                                Log.Debug1("sina", logReportPull);
                                
                                // The steps run strictly pull, then tag, then push, because each
                                // step needs the local image produced by the one before.
                                string outputPull = podmanManager.RunProcessString("podman", "pull " + imageValue + ":" + tagValue);
                                Log.Debug1("sina", outputPull);
                                
                                string logReportTag = "tag " + imageValue + ":" + tagValue + " " + newImageValue + ":" + tagValue;
                                Log.Debug1("sina", logReportTag);
                                
                                string outputTag = podmanManager.RunProcessString("podman", "tag " + imageValue + ":" + tagValue + " " + newImageValue + ":" + tagValue);
                                Log.Debug1("sina", outputTag);
                                
                                string logReportPush = "push " + newImageValue + ":" + tagValue;
                                Log.Debug1("sina", logReportPush);

                                string outputPush = podmanManager.RunProcessString("podman", "push " + newImageValue + ":" + tagValue);
                                Log.Debug1("sina", outputPush);
                            }
                            catch (Exception exception)
                            {
                                Log.Debug1("push", "Podman response: " + exception.Message);
                                // Any failure in pull, tag or push is rethrown as an AppException
                                // with code 0 and the original message. The loop stops at that
                                // container, so images handled earlier stay pushed while
                                // package.yaml is not written.
                                throw new AppException(0, exception.Message);
                            }
                        }
                        else
                        {
                            Log.Error("push", "Podman installation required.");
                            // On Linux without podman the method stops at the first container,
                            // before any package.yaml rewrite is saved.
                            throw new AppException(0, "Podman installation required.");
                        }
                        
                    }

                    //retag package.yaml image entries
                    Log.Debug1("sina","rewrite to: " + imageValue);

                   // The tree is updated in memory per container; nothing reaches disk until the
                   // single write after the loop.
                   pushData.Tree.SetElement("includes", "containers", keyOnce, "image", newImageValue);
                }
                // This write happens before the archive step, so the package.yaml bundled into
                // package.upload, if listed under includes.files, carries the new image names.
                pushData.Writer.Write(pushPackage, pushData.Tree);
            }

            // If property files exists
            if (pushData.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
            {
                var files = pushData.Tree.GetSubTree("includes.files");
                var filesKeys = files.GetAllKeys();

                // compress all files into one archive
                var compressionRoot = new Dictionary<string, string>();
                foreach (var filesKey in filesKeys)
                {
                    string pathInCompressionFile = files.GetElement(filesKey);
                    // Maps the entry name inside the archive to its source file in the workspace.
                    // Dictionary.Add throws ArgumentException if two file keys list the same path.
                    compressionRoot.Add(pathInCompressionFile, PushWorkspaceInfoPath + DirectorySeparatorChar + pathInCompressionFile);
                }
                // Writes package.upload into the workspace root; the method's return value points
                // at this same path.
                Tgz.Compress(PushWorkspaceInfoPath + DirectorySeparatorChar + "package.upload", compressionRoot);
            }

            return Combine(PushWorkspaceInfoPath, "package.upload");
        }

        /// <summary>
        /// Runs the push preparation for all three batch kinds, validates package.yaml, pushes its
        /// images and returns the path of package.upload. Any required package field that is
        /// missing stops the run before any image is pulled or pushed, though the batch rewrites
        /// above have already happened by then.
        /// </summary>
        public String APIV4( String PushWorkspaceInfoPath, String Registry, String PluginPath)
        {
                //push
                Log.Debug1("push", "Workspace: batch" + PushWorkspaceInfoPath);
                // Uses Path.Combine here, while the batch paths below use a literal '/', which
                // retagBatchYaml depends on when it splits on "/".
                string pushPackage = Combine(PushWorkspaceInfoPath, "package.yaml");
                
                Log.Debug1("push", "batch.yaml registry retag");

                var installBatchPath = PushWorkspaceInfoPath + "/installation.batch";
                var updateBatchPath = PushWorkspaceInfoPath + "/update.batch";
                var deleteBatchPath = PushWorkspaceInfoPath + "/delete.batch";
                
                // The three calls run in order and each is skipped when its file is absent. A
                // throw in one leaves the batches before it already rebuilt.
                retagBatchYaml(installBatchPath, PushWorkspaceInfoPath, Registry, PluginPath);
                retagBatchYaml(updateBatchPath, PushWorkspaceInfoPath, Registry, PluginPath);
                retagBatchYaml(deleteBatchPath, PushWorkspaceInfoPath, Registry, PluginPath);

                
                //push
                Log.Debug1("push", "package.yaml registry retag");

            IFile pushData = new Mivavia.Fio.File();
            pushData.Reader.Read(pushPackage);

            // If property name does not exist
            if (pushData.Tree.GetElement("name") == null)
            {
                // All four metadata checks throw AppException code 0 on the first missing property
                // and treat only null as missing, so an empty value passes.
                throw new AppException(0, "Property 'name' does not exist.");
            }
            
            // If property description does not exist
            if (pushData.Tree.GetElement("description") == null)
            {
                throw new AppException(0, "Property 'description' does not exist.");
            }
            
            // If property version does not exist
            if (pushData.Tree.GetElement("version") == null)
            {
                throw new AppException(0, "Property 'version' does not exist.");
            }
            
            // If property apiversion does not exist
            if (pushData.Tree.GetElement("apiversion") == null)
            {
                throw new AppException(0, "Property 'apiversion' does not exist.");
            }

            // If property containers does not exist
            if (pushData.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
                Log.Debug1("sina","Property 'includes.containers' does not exist.");
            }
            // Else tag and push all container files
            else
            {
                
                Log.Debug1("sina","rewrite container includes");

                var containers = pushData.Tree.GetSubTree("includes.containers");
                var keys = containers.GetAllKeys();
                
                IList<String> keysOnce = new List<string>();

                // Constructed before the key loop, so it exists even if no container keys turn out
                // to be present.
                var podmanManager = new PodmanManager();

                for (int i = 0; i < keys.Count; i++)
                {
                    
                    var strings = keys[i].Split('.');
                    string keyOnce = strings[0];    // nginx.image  => only nginx
                    if (!keysOnce.Contains(keyOnce)) keysOnce.Add(keyOnce);
                }
                
                foreach (String keyOnce in keysOnce)
                {
                    String imageValue = containers.GetSubTree(keyOnce).GetElement("image");
                    String tagValue = containers.GetSubTree(keyOnce).GetElement("tag");
                    
                    System.Console.WriteLine("imageValue: " + imageValue);
                    System.Console.WriteLine("tagValue: " + tagValue);
                    System.Console.WriteLine("Registry: " + Registry);

                    Log.Debug1("sina","from: " + imageValue);

                    // Every colon in the source image is replaced with an underscore before the
                    // registry prefix is added. For example, Registry "myreg" with image
                    // "/host:5000/app" gives "myreg/host_5000/app", while the pull still uses
                    // "/host:5000/app". Batch entries in retagBatchYaml are prefixed without this
                    // replacement.
                    string newImageValue = Registry + imageValue.Replace(":", "_");      //no slash because imageValue starts with slash
                    System.Console.WriteLine("newImageValue: " + newImageValue);

                    // As in APIV3, on non-Linux platforms nothing is pushed but package.yaml still
                    // receives newImageValue.
                    if (IsOSPlatform(Linux))
                    {
                        if (podmanManager.CheckPodman())
                        {
                            try
                            {
                                string podmanCommandPull = "pull " + imageValue + ":" + tagValue;
                                System.Console.WriteLine("podmanCommandPull: " + podmanCommandPull);
                                Log.Debug1("sina", podmanCommandPull);
                                
                                string outputPull = podmanManager.RunProcessString("podman", "pull " + imageValue + ":" + tagValue);
                                System.Console.WriteLine("outputPull: " + outputPull);
                                Log.Debug1("sina", "OutPutPull: " + outputPull);
                                
                                string podmanCommandTag = "tag " + imageValue + ":" + tagValue + " " + newImageValue + ":" + tagValue;
                                System.Console.WriteLine("podmanCommandTag: " + podmanCommandTag);
                                Log.Debug1("sina", podmanCommandTag);
                                
                                // The tag step links the pulled source to the new registry name
                                // under the same tag, so the push that follows uploads the image
                                // already present locally.
                                string outputTag = podmanManager.RunProcessString("podman", "tag " + imageValue + ":" + tagValue + " " + newImageValue + ":" + tagValue);
                                System.Console.WriteLine("outputTag: " + outputTag);
                                Log.Debug1("sina", "OutPutTag: " + outputTag);
                                
                                string podmanCommandPush = "push " + newImageValue + ":" + tagValue;
                                System.Console.WriteLine("podmanCommandPush: " + podmanCommandPush);
                                Log.Debug1("sina", podmanCommandPush);

                                string outputPush = podmanManager.RunProcessString("podman", "push " + newImageValue + ":" + tagValue);
                                Log.Debug1("sina", "OutPutPush: " + outputPush);
                            }
                            catch (Exception exception)
                            {
                                Log.Debug1("push", "Podman response: " + exception.Message);
                                // Wraps any podman failure as AppException code 0. The tree
                                // changes made so far are dropped, because the write happens only
                                // after the loop completes.
                                throw new AppException(0, exception.Message);
                            }
                        }
                        else
                        {
                            Log.Warning("push", "Podman installation required.");
                            // Missing podman is logged as a warning here rather than an error, but
                            // it still aborts the push.
                            throw new AppException(0, "Podman installation required.");
                        }
                        
                    }

                    //retag package.yaml image entries
                    Log.Debug1("sina","rewrite to: " + imageValue);

                   pushData.Tree.SetElement("includes", "containers", keyOnce, "image", newImageValue);
                }
                // Persists the rewritten image names before archiving, so an archived copy of
                // package.yaml reflects them.
                pushData.Writer.Write(pushPackage, pushData.Tree);
            }

            // If property files exists
            if (pushData.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
            {
                var files = pushData.Tree.GetSubTree("includes.files");
                var filesKeys = files.GetAllKeys();

                // compress all files into one archive
                var compressionRoot = new Dictionary<string, string>();
                foreach (var filesKey in filesKeys)
                {
                    string pathInCompressionFile = files.GetElement(filesKey);
                    Log.Debug1("push", "File to compress " + pathInCompressionFile);
                    // Add throws on a duplicate archive path among the listed files; the docs and
                    // logo entries below use the indexer instead and silently replace a matching
                    // entry.
                    compressionRoot.Add(pathInCompressionFile, PushWorkspaceInfoPath + DirectorySeparatorChar + pathInCompressionFile);
                }

                if (pushData.Tree.GetElement("docs") != null)
                {
                    // The docs value is used both as the name inside the archive and, relative to
                    // the workspace, as the source file.
                    compressionRoot[(string)pushData.Tree.GetElement("docs")] = PushWorkspaceInfoPath + DirectorySeparatorChar + (string)pushData.Tree.GetElement("docs");
                    Log.Debug1("push", "File to compress " + pushData.Tree.GetElement("docs"));
                }
                
                if (pushData.Tree.GetElement("logo") != null)
                {
                    compressionRoot[(string)pushData.Tree.GetElement("logo")] = PushWorkspaceInfoPath + DirectorySeparatorChar + (string)pushData.Tree.GetElement("logo");
                    Log.Debug1("push", "File to compress " + pushData.Tree.GetElement("logo"));
                }
                // The archive is created only when includes.files is present; the return below
                // points at package.upload either way.
                Tgz.Compress(PushWorkspaceInfoPath + DirectorySeparatorChar + "package.upload", compressionRoot);
            }
            
            return Combine(PushWorkspaceInfoPath, "package.upload");
        }

        /// <summary>
        /// Unpacks one batch package, prefixes the registry on its import.containers images,
        /// rebuilds it with the batch engine and copies the result over the original file. The name
        /// check runs before the existence check, so an unsupported file name throws even when the
        /// file does not exist.
        /// </summary>
        private void retagBatchYaml(String batch, String PushWorkspaceInfoPath, String Registry, String PluginPath)
        {
                var workspaceType = String.Empty;
                
                // Takes the text after the last '/', which here is the file name, because callers
                // build the path with a literal '/'.
                var batchType = batch.Split("/").Last();
                
                switch (batchType)
                {
                    case "installation.batch":
                        workspaceType = "installbatch";
                        break;
                    case "update.batch":
                        workspaceType = "updatebatch";
                        break;
                    case "delete.batch":
                        workspaceType = "deletebatch";
                        break;
                    default:
                        // Only the three known batch file names map to a sub-workspace name;
                        // anything else raises AppException code 600.
                        throw new AppException(600, "Can't find the type of the given batch package: " + batch.Split("/").Last());
                }

                // A missing batch file is silently skipped, which lets APIV4 call this for all
                // three kinds whether or not each exists.
                if (File.Exists(batch))
                {
                    var ws = new Mivavia.Workspace.Manager(PushWorkspaceInfoPath);
                    using var batchStream = File.OpenRead(batch);
                    // Each batch kind extracts into its own sub-workspace name, so the install,
                    // update and delete batches do not unpack into the same directory.
                    var workspaceInfo = ws.CreateAndExtractTgz(workspaceType, batchStream);
                    Log.Debug1("push", "Workspace: batch" + workspaceInfo.Path);
                
                    var batchFilePath = workspaceInfo.Path + "/batch.yaml";
                    IFile batchData = new Mivavia.Fio.File();
                
                    batchData.Reader.Read(batchFilePath); 
                
                    // If property containers does not exist
                    if (batchData.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
                    {
                
                        Log.Debug1("sina","Property 'includes.containers' does not exist.");
                    }
                    // Else rewrite all container images
                    else
                    {
                        Log.Debug1("sina","rewrite container includes");

                        var containers = batchData.Tree.GetSubTree("import.containers");
                        var keys = containers.GetAllKeys();
                    
                        IList<String> keysOnce = new List<string>();
                    
                        // For example, "web.image", "web.tag" and "db.image" collapse to the
                        // container names ["web", "db"].
                        for (int i = 0; i < keys.Count; i++)
                        {
                            var strings = keys[i].Split('.');
                            string keyOnce = strings[0];    // nginx.image  => only  containerName
                        
                            if (!keysOnce.Contains(keyOnce)) keysOnce.Add(keyOnce);
                        }
                    
                        foreach (String keyOnce in keysOnce)
                        {
                            String imageValue = containers.GetSubTree(keyOnce).GetElement("image");
                            String tagValue = containers.GetSubTree(keyOnce).GetElement("tag");
                            
                            //retag batch.yaml image entries
                            Log.Debug1("sina","from: " + imageValue);
                            // The registry is prefixed with no separator and no colon replacement.
                            // Registry "myreg" with image "/web" gives "myreg/web"; no podman
                            // commands run for batch entries.
                            imageValue = Registry + imageValue;
                            Log.Debug1("sina","rewrite to: " + imageValue);

                            batchData.Tree.SetElement("import", "containers", keyOnce, "image", imageValue);
                
                        }
                        // batch.yaml must be rewritten before Build reads it, otherwise the
                        // rebuilt package keeps the old image names.
                        batchData.Writer.Write(batchFilePath, batchData.Tree);

                    }

                    // The engine works on the extracted workspace with the plugin path and an
                    // empty tree, and reads the rewritten batch.yaml from the stream passed to
                    // Build.
                    Mivavia.Project.BatchEngine.Action action =
                        new Mivavia.Project.BatchEngine.Action(PluginPath, new Mivavia.Workspace.Manager(workspaceInfo.Path),
                            new Mivavia.Fio.Tree());

                    using var batchFileStream = File.OpenRead(batchFilePath);
                    action.Build(batchFileStream);
                    // Explicit Close frees batch.yaml before the copy and cleanup; the using
                    // declaration then disposes an already-closed stream.
                    batchFileStream.Close();

                    //replace the batch package in workspace
                    File.Copy(workspaceInfo.Path + "/" + batchType, 
                        workspaceInfo.Path + "/../" + batchType, true);

                    //clean up workspace
                    ws.Cleanup();
                }
        }

    }
}
