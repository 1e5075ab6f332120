/*
 * Rewrites a pulled package so its container images point at a given registry and, on Linux,
 * copies those images there with podman. The package's installation batch, and its update and
 * delete batches when present, are each extracted into a workspace. In each one the image
 * addresses in batch.yaml are rewritten, the batch engine builds it, and the batch file is copied
 * one directory up. Only then is package.yaml handled: its images are pulled, retagged, pushed and
 * removed locally, and the new addresses are written back. When it lists files, the package is
 * repacked into package.download and copied to the save location.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Mivavia.Logging;
using Mivavia.Workspace;
using Mivavia.Fio;

using KubeOps.HubLib.Login;
using Mivavia.Archive;
using Mivavia.Project.BatchEngine;

namespace KubeOps.SinaLib.Pull
{
  internal class PullV4
  {
    /// <summary>
    /// Shared logging singleton; messages below go to the 'pull' and 'sina' categories.
    /// </summary>
    private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

    /// <summary>
    /// registry is the target address prefix. WorkspaceInfo.Path must hold package.yaml and
    /// installation.batch. pluginPath is the batch engine's plugin directory, and saveloc receives
    /// the repacked archive. The method returns with only a warning when podman is missing or an
    /// image reference fails the character check.
    /// </summary>
    public void run(string registry, Info WorkspaceInfo, string pluginPath, string saveloc, bool retag)
    {
      Log.Debug1("pull", "Retag " + retag + " Registry: " + registry);
      // Guarantees one separator before the image path is appended: 'mirror' becomes 'mirror/',
      // while 'mirror/' is left unchanged.
      if (!registry.EndsWith("/")) registry += "/";

      // All four files are read from the workspace root; only installation.batch must exist, while
      // the update and delete batches are optional.
      string packagefile = WorkspaceInfo.Path + "/package.yaml";
      string installSource = WorkspaceInfo.Path + "/installation.batch";
      string updateSource = WorkspaceInfo.Path + "/update.batch";
      string deleteSource = WorkspaceInfo.Path + "/delete.batch";

      /**********************************************************************/
      /* Extracts the installation.batch of the package.download.tgz        */
      /* Extracts the update.batch of the package.download.tgz              */
      /**********************************************************************/

      Mivavia.Workspace.Manager wsManager = new Mivavia.Workspace.Manager(WorkspaceInfo.Path, true);
      Info iWorkspaceInfo = null;
      Info uWorkspaceInfo = null;
      Info dWorkspaceInfo = null;

      // File.OpenRead throws when installation.batch is missing, so the run fails here before
      // anything is built; the stream is disposed once extraction returns.
      using (FileStream installStream = System.IO.File.OpenRead(installSource))
        iWorkspaceInfo = wsManager.CreateAndExtractTgz("installbatch", installStream);
      // When update.batch or delete.batch is absent its Info stays null, and the later Exists and
      // null checks skip every step that would use it.
      if (System.IO.File.Exists(updateSource))
      {
        using FileStream updateStream = System.IO.File.OpenRead(updateSource);
        uWorkspaceInfo = wsManager.CreateAndExtractTgz("updateBatch", updateStream);
      }

      if (System.IO.File.Exists(deleteSource))
      {
        using FileStream deleteStream = System.IO.File.OpenRead(deleteSource);
        dWorkspaceInfo = wsManager.CreateAndExtractTgz("deleteBatch", deleteStream);
      }

      /**********************************************************************/
      /* Build the batch workspaces                                         */
      /**********************************************************************/

      if (System.IO.File.Exists(installSource))
      {
        // This block and the two after it repeat the same steps for the install, update and delete
        // workspaces: rewrite image addresses in batch.yaml, save it, then build.
        Log.Debug1("pull", "Workspace: batch" + iWorkspaceInfo.Path);

        string impfilename = iWorkspaceInfo.Path + "/batch.yaml";

        /* Prepare the Import File */
        IFile input = new Mivavia.Fio.File();
        input.Reader.Read(impfilename);

        // Any key under import that contains the substring 'containers' counts as present; without
        // one, batch.yaml is built unchanged.
        if (input.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
        {
          Log.Debug1("pull", "Property 'includes.containers' does not exist.");
        }
        else
        {
          Log.Debug1("pull", "rewrite container includes");
          ITree containers = input.Tree.GetSubTree("import.containers");
          //instead we get the keys thus properties, in this case the image
          IList<string> allkeys = containers.GetAllKeys();
          IList<string> allimages = new List<string>();
          // Each key's first dotted segment is its component's name, taken once however many
          // leaves (image, tag, ...) the component has.
          for (int i = 0; i < allkeys.Count; i = i + 1)
          {
            string s = allkeys[i];
            string[] words = s.Split('.');
            string name = words[0];
            if (!allimages.Contains(name)) allimages.Add(name);
          }

          foreach (var component in allimages)
          {
            string image = containers.GetSubTree(component).GetElement("image");
            string version = containers.GetSubTree(component).GetElement("tag");

            Log.Debug1("pull", "from: " + image + ":" + version);

            // Drops everything up to and including the first slash and prefixes the registry, so
            // 'hub/team/app' gives 'team/app' and then 'mirror/team/app'. With no slash IndexOf
            // returns -1, startIndex is 0 and the whole name is kept: 'app' becomes 'mirror/app'.
            int startIndex = image.IndexOf('/') + 1;
            string nimage = image.Substring(startIndex);
            image = registry + nimage;
            Log.Debug1("pull", "rewrite to: " + image + ":" + version);

            // Only the image entry is replaced; the tag stays as read.
            input.Tree.SetElement(new string[] { "import", "containers", component, "image" }, image);
          }

          // Writes the rewritten tree back over batch.yaml, which the build below reads, so the
          // build sees the new addresses.
          input.Writer.Write(impfilename, input.Tree);
        }

        DirectoryInfo pluginsDir = new DirectoryInfo(pluginPath);
        // The engine gets the plugin directory's full path, its own manager rooted at the
        // extracted workspace, and an empty tree.
        Mivavia.Project.BatchEngine.Action batchAction = new Mivavia.Project.BatchEngine.Action(pluginsDir.FullName, new Mivavia.Workspace.Manager(iWorkspaceInfo.Path, true), new Tree());
        using FileStream fileStreamImp = System.IO.File.OpenRead(impfilename);
        batchAction.Build(fileStreamImp);
        fileStreamImp.Close();
      }

      if (System.IO.File.Exists(updateSource))
      {
        // Same steps as the install block, applied to the update workspace.
        Log.Debug1("pull", "Workspace: batch" + uWorkspaceInfo.Path);

        string impfilename = uWorkspaceInfo.Path + "/batch.yaml";

        /* Prepare the Import File */
        IFile input = new Mivavia.Fio.File();
        input.Reader.Read(impfilename);

        if (input.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
        {
          Log.Debug1("pull", "Property 'includes.containers' does not exist.");
        }
        else
        {
          Log.Debug1("pull", "rewrite container includes");
          ITree containers = input.Tree.GetSubTree("import.containers");
          //instead we get the keys thus properties, in this case the image
          IList<string> allkeys = containers.GetAllKeys();
          IList<string> allimages = new List<string>();
          for (int i = 0; i < allkeys.Count; i = i + 1)
          {
            string s = allkeys[i];
            string[] words = s.Split('.');
            string name = words[0];
            if (!allimages.Contains(name)) allimages.Add(name);
          }


          foreach (var component in allimages)
          {
            string image = containers.GetSubTree(component).GetElement("image");
            string version = containers.GetSubTree(component).GetElement("tag");
            Log.Debug1("pull", "from: " + image + ":" + version);

            int startIndex = image.IndexOf('/') + 1;
            string nimage = image.Substring(startIndex);
            image = registry + nimage;
            Log.Debug1("pull",  "rewrite to: " + image + ":" + version);

            input.Tree.SetElement(new string[] { "import", "containers", component, "image" }, image);
          }

          input.Writer.Write(impfilename, input.Tree);
        }

        DirectoryInfo pluginsDir = new DirectoryInfo(pluginPath);
        Mivavia.Project.BatchEngine.Action batchAction = new Mivavia.Project.BatchEngine.Action(pluginsDir.FullName, new Mivavia.Workspace.Manager(uWorkspaceInfo.Path, true), new Tree());
        using FileStream fileStreamImp = System.IO.File.OpenRead(impfilename);
        batchAction.Build(fileStreamImp);
        fileStreamImp.Close();
      }

      if (System.IO.File.Exists(deleteSource))
      {
        // Same steps as the install block, applied to the delete workspace.
        Log.Debug1("pull", "Workspace: batch" + dWorkspaceInfo.Path);

        string impfilename = dWorkspaceInfo.Path + "/batch.yaml";

        /* Prepare the Import File */
        IFile input = new Mivavia.Fio.File();
        input.Reader.Read(impfilename);

        if (input.Tree.GetSubTree("import").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
        {
          Log.Debug1("pull", "Property 'includes.containers' does not exist.");
        }
        else
        {
          Log.Debug1("pull", "rewrite container includes");
          ITree containers = input.Tree.GetSubTree("import.containers");
          //instead we get the keys thus properties, in this case the image
          IList<string> allkeys = containers.GetAllKeys();
          IList<string> allimages = new List<string>();
          for (int i = 0; i < allkeys.Count; i = i + 1)
          {
            string s = allkeys[i];
            string[] words = s.Split('.');
            string name = words[0];
            if (!allimages.Contains(name)) allimages.Add(name);
          }


          foreach (var component in allimages)
          {
            string image = containers.GetSubTree(component).GetElement("image");
            string version = containers.GetSubTree(component).GetElement("tag");
            Log.Debug1("pull", "from: " + image + ":" + version);

            int startIndex = image.IndexOf('/') + 1;
            string nimage = image.Substring(startIndex);
            image = registry + nimage;
            Log.Debug1("pull", "rewrite to: " + image + ":" + version);

            input.Tree.SetElement(new string[] { "import", "containers", component, "image" }, image);
          }

          input.Writer.Write(impfilename, input.Tree);
        }

        DirectoryInfo pluginsDir = new DirectoryInfo(pluginPath);
        Mivavia.Project.BatchEngine.Action batchAction = new Mivavia.Project.BatchEngine.Action(pluginsDir.FullName, new Mivavia.Workspace.Manager(dWorkspaceInfo.Path, true), new Tree());
        using FileStream fileStreamImp = System.IO.File.OpenRead(impfilename);
        batchAction.Build(fileStreamImp);
        fileStreamImp.Close();
      }

      // Copies installation.batch from the extracted workspace to its parent directory,
      // overwriting any file there; the update and delete copies run only when those workspaces
      // were created.
      System.IO.File.Copy(iWorkspaceInfo.Path + "/installation.batch", iWorkspaceInfo.Path + "/../installation.batch", true);
      if (uWorkspaceInfo != null)
      {
        System.IO.File.Copy(uWorkspaceInfo.Path + "/update.batch", uWorkspaceInfo.Path + "/../update.batch", true);
      }

      if (dWorkspaceInfo != null)
      {
        System.IO.File.Copy(dWorkspaceInfo.Path + "/delete.batch", dWorkspaceInfo.Path + "/../delete.batch", true);
      }

      // Runs after the copies, which read from the workspaces this manager created.
      wsManager.Cleanup();

      Log.Debug1("pull", "package.yaml registry retag");
      // Load ws/package.yaml
      IFile ifile = new Mivavia.Fio.File();
      ifile.Reader.Read(packagefile);

      // As with the batches, a substring match on 'containers' under includes decides. Without it
      // nothing else is done, and that includes the file repacking further down.
      if (ifile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("containers")) == null)
      {
        Log.Debug1("sina", "Property 'includes.containers' does not exist.");
      }
      else
      {
        Log.Debug1("pull", "rewrite container includes");
        ITree containers = ifile.Tree.GetSubTree("includes.containers");
        //instead we get the keys thus properties, in this case the image
        IList<string> allkeys = containers.GetAllKeys();
        IList<string> allimages = new List<string>();
        // One manager serves every component of this run.
        PodmanManager podmanManager = new PodmanManager();
        // Same key walk as for the batches; the descriptor is processed after them so a podman
        // failure leaves already rebuilt batches in place.
        for (int i = 0; i < allkeys.Count; i = i + 1)
        {
          string s = allkeys[i];
          string[] words = s.Split('.');
          string name = words[0];
          if (!allimages.Contains(name)) allimages.Add(name);
        }

        foreach (var component in allimages)
        {
          string image = containers.GetSubTree(component).GetElement("image");
          string version = containers.GetSubTree(component).GetElement("tag");
          Log.Debug1("pull", "from: " + image + ":" + version);
          // Same address rewrite as in the batches, but the original image is kept because podman
          // pulls from it.
          int startIndex = image.IndexOf('/') + 1;
          string nimage = image.Substring(startIndex);
          string newImage = registry + nimage;
          Log.Debug1("pull", "rewrite to: " + newImage + ":" + version);

          Log.Debug1("sina", "Try to process docker image");

          // Off Linux no image is pulled or pushed; only the address in package.yaml changes.
          if (OperatingSystem.IsLinux())
          {
            // Without podman the run returns with only a warning, so neither package.yaml nor the
            // archive is written.
            if (podmanManager.CheckPodman())
            {
              // The source image, the rewritten image and the tag may each contain only letters,
              // digits and . / : - _ @, and null or empty passes. If any check fails, the run
              // returns with a warning and package.yaml is not written, while images of earlier
              // components may already have been pushed.
              if (!IsSafeImageReference(image) || !IsSafeImageReference(newImage) || !IsSafeImageReference(version))
              {
                Log.Warning("pull", "Invalid image reference: " + image + ":" + version);
                return;
              }

              try
              {
                // The steps pull the source, tag it under the registry address with the same tag,
                // push it, then remove both local tags. If a step throws, the steps after it do
                // not run.
                string commandString = "pull " + image + ":" + version;
                Log.Debug1("sina", commandString);
                string result = podmanManager.RunProcessString("podman", commandString);
                Log.Debug1("sina", result);

                commandString = "tag " + image + ":" + version + " " + newImage + ":" + version + "";
                Log.Debug1("sina", commandString);
                result = podmanManager.RunProcessString("podman", commandString);
                Log.Debug1("sina", result);

                commandString = "push " + newImage + ":" + version;
                Log.Debug1("sina", commandString);
                result = podmanManager.RunProcessString("podman", commandString);
                Log.Debug1("sina", result);

                commandString = "rmi " + newImage + ":" + version;
                Log.Debug1("sina", commandString);
                result = podmanManager.RunProcessString("podman", commandString);
                Log.Debug1("sina", result);
                commandString = "rmi " + image + ":" + version;
                Log.Debug1("sina", commandString);
                result = podmanManager.RunProcessString("podman", commandString);
                Log.Debug1("sina", result);
              }
              catch (Exception e)
              {
                Log.Debug1("pull", "Podman response: " + e.Message);
                // Any podman failure ends the run with its message before package.yaml is
                // written, so the descriptor keeps its old image addresses while earlier images
                // may already be pushed.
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
            Log.Debug2("pull", "OS is not Linux, won't use PodMan");
          }

          // Reached only off Linux or after every podman step for this component has completed.
          ifile.Tree.SetElement(new string[] { "includes", "containers", component, "image" }, newImage);
        }

        // Saved once after all components, so the descriptor holds either every new address or,
        // after an early return or throw, its old ones.
        ifile.Writer.Write(packagefile, ifile.Tree);

        // Repacking happens only when includes has a key containing 'files'; otherwise nothing is
        // written to saveloc.
        if (ifile.Tree.GetSubTree("includes").GetAllKeys().FirstOrDefault(s => s.Contains("files")) != null)
        {
          ITree files = ifile.Tree.GetSubTree("includes.files");
          //instead we get the keys thus properties, in this case the image
          IList<string> fileKeys = files.GetAllKeys();
          Dictionary<string, string> archiveFiles = new Dictionary<string, string>();
          foreach (var component in fileKeys)
          {
            // Each value under includes.files is a name relative to the workspace root; that name
            // becomes the map key and its full path the value.
            string fileName = files.GetElement(component);
            Log.Debug1("pull", "File to compress " + fileName);
            Log.Debug1("pull", "---------------------------------------------");
            Log.Debug1("pull", "Workspace-Path: " + WorkspaceInfo.Path);
            Log.Debug1("pull", "---------------------------------------------");
            // Dictionary.Add throws on a duplicate, so the same file listed twice aborts repacking;
            // docs or logo equal to a listed file keep its one entry.
            archiveFiles.Add(fileName, WorkspaceInfo.Path + Path.DirectorySeparatorChar + fileName);
          }
          // docs and logo are top-level elements of package.yaml, each added to the map under its
          // own name.
          var docs = ifile.Tree.GetElement("docs");
          if (docs != null)
          {
            archiveFiles[(string)docs] =
              WorkspaceInfo.Path + Path.DirectorySeparatorChar + (string)ifile.Tree.GetElement("docs");
            Log.Debug1("pull", "File to compress " + docs);
          }

          var logo = ifile.Tree.GetElement("logo");
          if (logo != null)
          {
            archiveFiles[(string)logo] =
              WorkspaceInfo.Path + Path.DirectorySeparatorChar + (string)ifile.Tree.GetElement("logo");
            Log.Debug1("pull", "File to compress " + logo);
          }

          // Builds package.download in the workspace root from the map; the copy below then
          // overwrites any file already at saveloc.
          Tgz.Compress(WorkspaceInfo.Path + Path.DirectorySeparatorChar + "package.download", archiveFiles);

          System.IO.File.Copy(Path.Combine(WorkspaceInfo.Path, "package.download"), saveloc, true);
        }
      }
    }

    /// <summary>
    /// char.IsLetterOrDigit also accepts non-ASCII letters and digits. Null or empty input counts
    /// as valid.
    /// </summary>
    private static bool IsSafeImageReference(string value)
    {
      return string.IsNullOrEmpty(value) || value.All(c => char.IsLetterOrDigit(c) || c == '.' || c == '/' || c == ':' || c == '-' || c == '_' || c == '@');
    }
  }
}
