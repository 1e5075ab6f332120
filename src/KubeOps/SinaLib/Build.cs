/*
 * Turns a package description tree into a package.sina archive. BuildV2 copies name, description
 * and version, plus optional docs and a PNG-checked logo, into a new package tree, and rewrites
 * container image names to full registry paths. For each of the installation, update and delete
 * sections it writes a batch.yaml into a nested workspace, hands that file to the batch engine,
 * and copies the resulting .batch file one level up into the build workspace. It then writes
 * package.yaml there, copies the listed files from the current directory, packs them into
 * package.sina and copies that archive to the target folder. Failures found by the method itself
 * are reported through an "error" element in the returned tree.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using KubeOps.HubLib;
using Mivavia.Fio;
using Mivavia.Workspace;
using Mivavia.Project.BatchEngine;
using Mivavia.Archive;
using ConsoleTables;
using File = System.IO.File;

namespace KubeOps.SinaLib
{

   /// <summary>
   /// Holds only the logger, workspace manager and plugin folder that BuildV2 uses; nothing else is
   /// kept between builds.
   /// </summary>
   public class Build
   {
      private readonly Mivavia.Logging.Manager Log;
      private readonly Mivavia.Workspace.Manager Workspace;
      /// <summary>
      /// Passed as a full path to the batch engine, which is created once per build.
      /// </summary>
      private readonly string PluginPath;

      public Build(Mivavia.Logging.Manager log,Mivavia.Workspace.Manager ws, string pluginPath)
      {
         Log = log;
         Workspace = ws;
         PluginPath = pluginPath;
      }

      /// <summary>
      /// Returns an empty tree on success, and a tree with a single "error" element when the build
      /// stops early or package.sina is missing at the end. A fresh "build" workspace is created on
      /// each call and holds every intermediate file. targetPath is resolved against the current
      /// directory and must already exist for the final copy to succeed.
      /// </summary>
      public ITree BuildV2(IFile packageYaml, string targetPath)
      {
         Info info = Workspace.Create("build");

         // Only its Writer is used here, to serialize the package and batch trees to disk.
         IFile file = new Mivavia.Fio.File();
         // Stays empty unless an error is recorded; every early return hands it back with one
         // "error" element set.
         ITree output = new Tree();

         Log.Debug1("sina", "create package file", false);
         ITree package = new Tree();
         // All three batch trees are declared up front because each section assigns its import
         // block to all three of them.
         ITree batchInstall = new Tree();
         ITree batchUpdate = new Tree();
         ITree batchDelete = new Tree();

         package.SetElement("apiversion", "mivavia/kubeops/sina/package/v4");
         package.SetElement("name", packageYaml.Tree.GetElement("name").ToLower());
         package.SetElement("description", packageYaml.Tree.GetElement("description"));
         package.SetElement("version", packageYaml.Tree.GetElement("version"));

         // Keys come back flattened, so a substring match on "docs" finds the entry. File.Exists
         // resolves a relative docs path against the current directory, and a missing file only
         // logs a warning, leaving the package without docs.
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("docs")) != null)
         { 
            string documentation = packageYaml.Tree.GetElement("docs");
            if (File.Exists(documentation))
               package.SetElement("docs", packageYaml.Tree.GetElement("docs"));
            else
            {
               Log.Warning("sina", "file " + documentation + " not found.", false);
            }            
         }

         // Becomes true only once the logo file exists and its first eight bytes match the PNG
         // signature; it gates both the logo entry in package.yaml and packing the logo into the
         // archive.
         bool logoIsPng = false;
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null)
         {
            string logo = packageYaml.Tree.GetElement("logo");
            if (File.Exists(logo))
            {
               // Opened read-only just to inspect the header; the using block disposes the stream
               // before any early return leaves the method.
               using (FileStream masterImage = new FileStream(logo, FileMode.Open, FileAccess.Read))
               {
                  // https://www.hackthis.co.uk/articles/how-to-check-if-an-image-is-a-png-file
                  // Read first 8 bytes (file header)                  
                  if (masterImage.Length < 8)
                  {
                     // A file shorter than the eight-byte signature cannot be a PNG, so the build
                     // stops here with an error instead of reading a short header.
                     Log.Error("default", "Package contains a logo wich isn't a valid PNG file.", false);
                     output.SetElement("error", "Package contains a logo wich isn't a valid PNG file.");
                     return output;
                  }
                  byte[] asBytes = new byte[8];
                  masterImage.Read(asBytes, 0, 8);
                  // PNG magic number: 89 50 4E 47 0D 0A 1A 0A
                  if (asBytes[0] != 0x89 || asBytes[1] != 0x50 || asBytes[2] != 0x4E || asBytes[3] != 0x47
                      || asBytes[4] != 0x0D || asBytes[5] != 0x0A || asBytes[6] != 0x1A || asBytes[7] != 0x0A)
                  {
                     Log.Error("default", "Package contains a logo wich isn't a valid PNG file.", false);
                     output.SetElement("error", "Package contains a logo wich isn't a valid PNG file.");
                     return output; // File doesn't have the PNG header signature
                  }

                  logoIsPng = true;
               }
            }
            else
            {
               // A missing logo is not fatal: logoIsPng stays false and no logo is recorded or
               // packed.
               Log.Warning("sina", "file " + logo + " not found.", false);
            }
         }

         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null && logoIsPng == true)
         {
            package.SetElement("logo", packageYaml.Tree.GetElement("logo"));
         }

         // batchengine stuff
         System.IO.DirectoryInfo directoryInfo = new DirectoryInfo(PluginPath);
         // A second workspace manager rooted in the build workspace; the built .batch files are
         // later copied from its batchv3 workspace via "/../" so that they land in the build
         // workspace.
         Mivavia.Workspace.Manager WS = new Mivavia.Workspace.Manager(info.Path, true);
         Info workspaceInfo = WS.Create("batchv3");
         // One engine instance serves all three sections, using a manager rooted in the batchv3
         // workspace; it is created even when the input has no section that needs it.
         Mivavia.Project.BatchEngine.Action batchengine = new Mivavia.Project.BatchEngine.Action(directoryInfo.FullName, new Mivavia.Workspace.Manager(workspaceInfo.Path, true), new Tree());

         // Without includes the package still gets an empty includes tree, so the later lookups
         // under "includes" find a sub-tree.
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
         {
            Log.Debug1("sina", "Property 'includes' does not exist.", false);
            package.SetSubTree("includes", new Tree());
         }
         else
         {
            package.SetSubTree("includes", packageYaml.Tree.GetSubTree("includes"));
            if (packageYaml.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
            {
               Log.Debug1("sina", "Property 'includes.containers' does not exist.", false);

            }
            else
            {
               // Worked cases below: "nginx" gives "docker.io/library/nginx", "quay.io/org/app"
               // keeps registry "quay.io/org", and "docker.io/foo/bar" becomes
               // "docker.io/library/bar".
               Log.Debug1("sina", "rewrite container includes", false);
               // rewrite from to full registry name

               ITree include = packageYaml.Tree.GetSubTree("includes.containers");
               IList<string> keys = include.GetAllKeys();
               IList<string> subKeys = new List<string>();
               // Keys come back flattened as "name.image", "name.tag", so the first segment of
               // each key is its container's name, taken once however many leaves it has.
               for (int i = 0; i < keys.Count; i = i + 1)
               {
                  string[] split = keys[i].Split('.');
                  string element = split[0];
                  if (!subKeys.Contains(element)) subKeys.Add(element);
               }

               foreach (string containerName in subKeys)
               {
                  // Both values are read by container name. The tag is only logged; the image is
                  // what gets rewritten into the package tree.
                  string image = include.GetSubTree(containerName).GetElement("image");
                  string tag = include.GetSubTree(containerName).GetElement("tag");
                  string registry = "";

                  Log.Debug1("sina", "from: " + image, false);
                  // check missing registry
                  if (image.Contains("/"))
                  {
                     // if docker.io as registry
                     string[] imageSplit = image.Split("/");
                     // Every segment before the last is taken as the registry path, so several
                     // segments before the image name are joined back with "/".
                     string[] registrySubset = imageSplit.SkipLast(1).ToArray();                     
                     // Any first segment that contains docker.io maps to docker.io/library, and
                     // the middle segments are dropped.
                     if (imageSplit[0].Contains("docker.io"))
                     {                        
                        registry = "docker.io/library";
                     }
                     else
                     { 
                        registry = string.Join("/", registrySubset);
                     }
                     image = imageSplit.Last();
                     image = registry + "/" + image;
                  }
                  else
                  {
                     // if no registry is set use docker.io/libary
                     registry = "docker.io/library";
                     // A name without any "/" has no registry part, so the docker.io/library
                     // prefix is added to it.
                     image = registry + "/" + image;
                  }

                  Log.Debug1("sina", "rewrite to: " + image, false);
                  Log.Debug1("sina", containerName, false);
                  Log.Debug1("sina", image, false);
                  Log.Debug1("sina", tag, false);
                  package.SetElement(new string[] { "includes", "containers", containerName, "image" }, image);
               }
            }
         }

         if (package.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) == null)
         {
            Log.Debug1("sina", "Property 'includes' does not exist.", false);
            ITree include = new Tree();
            package.SetSubTree("includes", include);
         }

         // package.yaml is always listed under includes.files with the key "package", so batches
         // can import it and the archive step packs it; an existing files list just gains this one
         // entry.
         if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) == null)
         {
            Log.Debug1("sina", "Property 'includes.files' does not exist.", false);
            ITree include = new Tree();
            include.SetElement("package", "package.yaml");
            package.SetSubTree("includes.files", include);
         }
         else
         {
            Log.Debug1("sina", "add package.yaml to includes.files", false);
            package.SetElement("includes.files.package", "package.yaml");
         }

         if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
         {
            Log.Debug1("sina", "Property 'includes.files' does not exist.", false);
         }

         //installation
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "installation") == null)
         {
            Log.Debug1("sina", "Property 'installation' does not exist.", false);
         }
         else
         {
            // Header of the batch document that the engine builds; the package's own installation
            // entry, set just below, points at installation.batch rather than at the tasks.
            batchInstall.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
            batchInstall.SetElement("name", "installation");
            batchInstall.SetElement("description", packageYaml.Tree.GetElement("description"));
            batchInstall.SetElement("version", packageYaml.Tree.GetElement("version"));

            Tree batchEngine = new Tree();

            batchEngine.SetElement("file", "installation.batch");

            Tree importsBatchInstall = new Tree();
            importsBatchInstall.SetSubTree("batchengine", batchEngine);
            package.SetSubTree("installation", importsBatchInstall);

            // Import block for this section's batch; files map keys to paths relative to the batch
            // workspace, and containers carry full container sub-trees.
            ITree import = new Tree();

            // set import data
            if (packageYaml.Tree.GetSubTree("installation").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
            {
               ITree includes = new Tree();
               // A failure to read the sub-tree ends the build with an error instead of letting
               // the exception escape.
               try
               {
                  includes = packageYaml.Tree.GetSubTree("installation.includes");
               }
               catch (Exception)
               {

                  output.SetElement("error", "Installation includes can not be found.");
                  return output;
               }

               // set files
               if (packageYaml.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
               {
                  // Entries come back as objects; each one must be a string, or the cast in the
                  // foreach throws InvalidCastException.
                  IList<object> importedFiles = includes.GetList("files");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageFiles = package.GetSubTree("includes.files");
                     // Each key is looked up in the package's files, so a key "chart" mapped to
                     // "charts/app.tgz" becomes "../charts/app.tgz", one level above the batch
                     // workspace, in the build workspace where the listed files are copied later.
                     string index = packageFiles.GetElement(key);
                     importTree.SetElement(key, "../" + index);
                  }
                  import.SetSubTree("files", importTree);
               }
               // set containers
               if (packageYaml.Tree.GetSubTree("installation.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
               {
                  // The substring "container" also matches the "containers" key. Each name is
                  // resolved against the package's includes.containers, so the batch imports the
                  // images already rewritten above.
                  IList<object> importedFiles = includes.GetList("containers");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageContainers = package.GetSubTree("includes.containers");
                     ITree container = packageContainers.GetSubTree(key);
                     importTree.SetSubTree(key, container);
                  }
                  import.SetSubTree("containers", importTree);
               }
            }
            else
            {
               // create imports based on the install files 
               ITree newImports = package.GetSubTree("includes.files");
               // With no includes in this section, every key of includes.files, including
               // "package", maps to its "../" path.
               ITree importTree = new Tree();
               IList<string> files = newImports.GetAllKeys();
               foreach (string fileKey in files)
               {
                  Log.Debug1("sina", fileKey, false);
                  ITree newIndex = package.GetSubTree("includes.files");
                  string index = newIndex.GetElement(fileKey);
                  importTree.SetElement(fileKey, "../" + index);
               }
               import.SetSubTree("files", importTree);
            }
            Log.Debug1("sina", "import", false);
            // set the global imports
            batchInstall.SetSubTree("import", import);
            // Each later section assigns import to all three trees again before writing its own
            // batch.yaml, so every batch that is written carries its own section's import.
            batchUpdate.SetSubTree("import", import);
            batchDelete.SetSubTree("import", import);

            if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("installation")) != null)
            {
               ITree tree = packageYaml.Tree.GetSubTree("installation");
               // The section's tasks list is copied unchanged into the batch as its run list.
               batchInstall.SetList("run", tree.GetList("tasks"));
            }

            // All three sections write to the same batch.yaml path, so each build must finish
            // before the next section overwrites that file.
            file.Writer.Write(workspaceInfo.Path + "/batch.yaml", batchInstall);

            // The stream is closed on the success path, and disposed when the build throws.
            using FileStream fileSource = System.IO.File.OpenRead(workspaceInfo.Path + "/batch.yaml");

            try
            {
               // The engine's output is expected as installation.batch in the batch workspace,
               // which the copy below relies on; any engine exception becomes the returned error
               // message.
               batchengine.Build(fileSource);
            }
            catch (Exception e)
            {
               output.SetElement("error", e.Message);
               return output;
            }

            fileSource.Close();

            // File.Copy without overwrite throws if installation.batch already exists in the build
            // workspace.
            System.IO.File.Copy(workspaceInfo.Path + "/installation.batch", workspaceInfo.Path + "/../installation.batch");
            package.SetElement("includes.files.installationBatch", "installation.batch");
         }

         //update
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "update") == null)
         {
            Log.Debug1("sina", "Property 'update' does not exist.", false);
         }
         else
         {            
            // Same steps as the installation section, with update names; the package's update
            // entry points at update.batch.
            batchUpdate.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
            batchUpdate.SetElement("name", "update");
            batchUpdate.SetElement("description", packageYaml.Tree.GetElement("description"));
            batchUpdate.SetElement("version", packageYaml.Tree.GetElement("version"));

            Tree batchEngine = new Tree();

            batchEngine.SetElement("file", "update.batch");

            Tree importsBatchUpdate = new Tree();
            importsBatchUpdate.SetSubTree("batchengine", batchEngine);           
            package.SetSubTree("update", importsBatchUpdate);

            ITree import = new Tree();

            // set import data
            if (packageYaml.Tree.GetSubTree("update").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
            {
               ITree includes = new Tree();
               try
               {
                  // An unreadable update.includes ends the build with an error, just as in the
                  // installation section.
                  includes = packageYaml.Tree.GetSubTree("update.includes");
               }
               catch (Exception)
               {

                  output.SetElement("error", "Update includes can not be found.");
                  return output;
               }
               

               // set files
               if (packageYaml.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
               {
                  IList<object> importedFiles = includes.GetList("files");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageFiles = package.GetSubTree("includes.files");
                     string index = packageFiles.GetElement(key);
                     importTree.SetElement(key, "../" + index);
                  }
                  import.SetSubTree("files", importTree);
               }
               // set containers
               if (packageYaml.Tree.GetSubTree("update.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
               {
                  IList<object> importedFiles = includes.GetList("containers");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageContainers = package.GetSubTree("includes.containers");
                     ITree container = packageContainers.GetSubTree(key);
                     importTree.SetSubTree(key, container);
                  }
                  import.SetSubTree("containers", importTree);
               }
            }
            else
            {
               // create imports based on the install files 
               ITree newImports = package.GetSubTree("includes.files");
               // By this point includes.files may also list installationBatch, added by the
               // installation section, so without update.includes the update batch imports that
               // built file too.
               ITree importTree = new Tree();
               IList<string> files = newImports.GetAllKeys();
               foreach (string fileKey in files)
               {
                  Log.Debug1("sina", fileKey, false);
                  ITree newIndex = package.GetSubTree("includes.files");
                  string index = newIndex.GetElement(fileKey);
                  importTree.SetElement(fileKey, "../" + index);
               }
               import.SetSubTree("files", importTree);
            }
            Log.Debug1("sina", "import", false);
            // set the global imports
            batchInstall.SetSubTree("import", import);
            batchUpdate.SetSubTree("import", import);
            batchDelete.SetSubTree("import", import);

            if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("update")) != null)
            {
               ITree tree = packageYaml.Tree.GetSubTree("update");
               // update.tasks becomes this batch's run list.
               batchUpdate.SetList("run", tree.GetList("tasks"));
            }

            // Overwrites the installation batch.yaml, whose build has already finished.
            file.Writer.Write(workspaceInfo.Path + "/batch.yaml", batchUpdate);

            using FileStream fileSource = System.IO.File.OpenRead(workspaceInfo.Path + "/batch.yaml");

            try
            {
               batchengine.Build(fileSource);
            }
            catch (Exception e)
            {
               output.SetElement("error", e.Message);
               return output;
            }

            fileSource.Close();

            // Throws if update.batch is missing from the batch workspace or already exists in the
            // build workspace.
            System.IO.File.Copy(workspaceInfo.Path + "/update.batch", workspaceInfo.Path + "/../update.batch");
            package.SetElement("includes.files.updateBatch", "update.batch");
         }

         //delete
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "delete") == null)
         {
            Log.Debug1("sina", "Property 'delete' does not exist.", false);
         }
         else
         {
            // The delete batch follows the same steps as the other two sections, with delete
            // names.
            batchDelete.SetElement("apiversion", "mivavia/kubeops/batchengine/batch/v2");
            batchDelete.SetElement("name", "delete");
            batchDelete.SetElement("description", packageYaml.Tree.GetElement("description"));
            batchDelete.SetElement("version", packageYaml.Tree.GetElement("version"));

            Tree batchEngine = new Tree();

            batchEngine.SetElement("file", "delete.batch");

            Tree importsBatchDelete = new Tree();
            importsBatchDelete.SetSubTree("batchengine", batchEngine);
            package.SetSubTree("delete", importsBatchDelete);

            ITree import = new Tree();

            // set import data
            if (packageYaml.Tree.GetSubTree("delete").GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null)
            {
               ITree includes = new Tree();
               try
               {
                  includes = packageYaml.Tree.GetSubTree("delete.includes");
               }
               catch (Exception)
               {

                  output.SetElement("error", "Delete includes can not be found.");
                  return output;
               }

               // set files
               if (packageYaml.Tree.GetSubTree("delete.includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
               {   
                  IList<object> importedFiles = includes.GetList("files");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageFiles = package.GetSubTree("includes.files");
                     string index = packageFiles.GetElement(key);
                     importTree.SetElement(key, "../" + index);
                  }
                  import.SetSubTree("files", importTree);
               }
               // set containers
               if (packageYaml.Tree.GetSubTree("delete.includes").GetAllKeys().FirstOrDefault(s => s.Contains("container")) != null)
               {
                  IList<object> importedFiles = includes.GetList("containers");
                  ITree importTree = new Tree();
                  foreach (string key in importedFiles)
                  {
                     Log.Debug1("sina", key, false);
                     ITree packageContainers = package.GetSubTree("includes.containers");
                     ITree container = packageContainers.GetSubTree(key);
                     importTree.SetSubTree(key, container);
                  }
                  import.SetSubTree("containers", importTree);
               }
            }
            else
            {
               // create imports based on the install files 
               ITree newImports = package.GetSubTree("includes.files");
               // includes.files may already list installationBatch and updateBatch here, so a
               // delete section without includes imports those built files as well.
               ITree importTree = new Tree();
               IList<string> files = newImports.GetAllKeys();
               foreach (string fileKey in files)
               {
                  Log.Debug1("sina", fileKey, false);
                  ITree newIndex = package.GetSubTree("includes.files");
                  string index = newIndex.GetElement(fileKey);
                  importTree.SetElement(fileKey, "../" + index);
               }
               import.SetSubTree("files", importTree);
            }
            Log.Debug1("sina", "import", false);
            // set the global imports
            batchInstall.SetSubTree("import", import);
            batchUpdate.SetSubTree("import", import);
            batchDelete.SetSubTree("import", import);

            if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("delete")) != null)
            {
               ITree tree = packageYaml.Tree.GetSubTree("delete");
               batchDelete.SetList("run", tree.GetList("tasks"));
            }

            file.Writer.Write(workspaceInfo.Path + "/batch.yaml", batchDelete);

            using FileStream fileSource = System.IO.File.OpenRead(workspaceInfo.Path + "/batch.yaml");

            try
            {
               // Any engine exception ends the build with its message; the batchv3 workspace is
               // left in place in that case.
               batchengine.Build(fileSource);
            }
            catch (Exception e)
            {
               output.SetElement("error", e.Message);
               return output;
            }

            fileSource.Close();

            System.IO.File.Copy(workspaceInfo.Path + "/delete.batch", workspaceInfo.Path + "/../delete.batch");

            // Removes the nested batch workspace once the delete batch is built and copied; this
            // call sits inside the delete section and runs only when that section exists.
            WS.Cleanup();

            package.SetElement("includes.files.deleteBatch", "delete.batch");
         }

         Log.Debug1("sina", "Create package inside workspace folder. " + info.Path, false);
         // package.yaml is written only after all sections have run, so its includes.files already
         // lists the built batch files, which the archive step then packs.
         file.Writer.Write(info.Path + "/package.yaml", package);

         // copy needed files to the workspace
         if (packageYaml.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("includes")) != null
            && packageYaml.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
         {
            ITree files = packageYaml.Tree.GetSubTree("includes.files");
            IList<string> keys = files.GetAllKeys(); // keys == every file from installation
            foreach (string key in keys)
            {
               if (key == "package") // if key == "package" pass, because the tmpPackageFile will be copied to the workspace, instead just file.package from package.yaml
               {
                  continue; // go to the next key
               }

               // Listed files are resolved against the current directory and copied to the same
               // relative path inside the build workspace.
               string source = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + files.GetElement(key);
               string target = info.Path + Path.DirectorySeparatorChar + files.GetElement(key);
               if (File.Exists(source))
               {
                  // Creates any nested folders of the relative path first; File.Copy without
                  // overwrite throws if the target file already exists.
                  Directory.CreateDirectory(Path.GetDirectoryName(target));
                  File.Copy(source, target);   // copy files to the workspace             
               }
               else
               {
                  // A listed file missing from disk stops the build before any archive is made.
                  output.SetElement("error", string.Format("File {0} not found.", files.GetElement(key)));
                  return output;
               }
            }
         }

         // create needed files for zip/publish to package.sina
         if (package.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
         {
            // Maps each archive entry name to its file in the build workspace, for example
            // "package.yaml" and "installation.batch" to their copies there.
            ITree files = package.GetSubTree("includes.files");
            IList<string> keys = files.GetAllKeys();
            // Add throws ArgumentException if two keys list the same relative path, because the
            // path is the dictionary key.
            Dictionary<string, string> tgzfiles = new Dictionary<string, string>();
            foreach (string key in keys)
            {  
               string index = files.GetElement(key);
               tgzfiles.Add(index, info.Path + Path.DirectorySeparatorChar + index); // add files to the tgz file
            }

            // add documentation and logo to package.sina
            if (package.GetAllKeys().FirstOrDefault(s => s.Contains("docs")) != null)
            {
               string index = package.GetElement("docs");
               // Docs or a logo also listed under includes.files keep their one archive entry.
               tgzfiles[index] = info.Path + Path.DirectorySeparatorChar + index; // add file to the tgz file
               string sourceDoc = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + index;
               // Overwrite is allowed here because the same file may already have been copied from
               // includes.files.
               File.Copy(sourceDoc, info.Path + Path.DirectorySeparatorChar + index, true);
            }
            if (package.GetAllKeys().FirstOrDefault(s => s.Contains("logo")) != null && logoIsPng == true)
            {
               string index = package.GetElement("logo");
               tgzfiles[index] = info.Path + Path.DirectorySeparatorChar + index; // add file to the tgz file
               string sourceLogo = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + index;
               File.Copy(sourceLogo, info.Path + Path.DirectorySeparatorChar + index, true);
            }

            // Packs every mapped file into package.sina inside the build workspace.
            Tgz.Compress(info.Path + Path.DirectorySeparatorChar + "package.sina", tgzfiles);

            // Replaces any package.sina already present in the target folder.
            File.Copy(info.Path + Path.DirectorySeparatorChar + "package.sina", Path.GetFullPath(targetPath) + Path.DirectorySeparatorChar + "package.sina", true);
         }

         // Success is judged only by package.sina existing at the target path after the build.
         if (File.Exists(Path.GetFullPath(targetPath) + Path.DirectorySeparatorChar + "package.sina"))
         {
            Log.Info("sina", "Package created. Location is " + Path.GetFullPath(targetPath) + Path.DirectorySeparatorChar + "package.sina", false);
         }
         else
         {
            Log.Error("sina", "Package build failed. Missing package.sina after build.", false);
            output.SetElement("error", "Package build failed. Missing package.sina after build.");
         }

         // On success the tree is still empty; callers detect failure by looking for an "error"
         // element.
         return output;
      }

   }
}
