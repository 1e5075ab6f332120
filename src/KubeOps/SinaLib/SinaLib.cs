/*
 * Runs a set of package commands (build, install, update, delete, lint, pull, push and the rest)
 * and returns each one's status as a tree of keys. SetConfig must run first. It sets the root and
 * config paths, the dispatcher URI, the housekeeping flag, the plugin path and the shared
 * workspace manager that the commands rely on. Install, Update and Delete follow one path: resolve
 * a registry through the dispatcher, pull into a cache workspace or open a local file, extract it,
 * validate package.yaml, open values files, run a version handler, then close streams and
 * workspaces. Deployment records live in a Storage under the config path. Every command except
 * Lint starts by cleaning leftover workspaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KubeOps.SinaLib
{
    using System.IO;
    using System.Runtime.InteropServices;
    using KubeOps.SinaLib.FileHandling;
    using KubeOps.SinaLib.Pull;
    using KubeOps.HubLib;
    using KubeOps.HubLib.JsonWebToken;
    using ConsoleTables;

    /// <summary>
    /// Instances hold state that commands share: the Workspace field is replaced by SetConfig,
    /// Build and the lint helper and is cleaned by Push and Install, and pullFlag changes how later
    /// Pull calls treat their destination.
    /// </summary>
    public class SinaLib : ISina
    {
        /// <summary>
        /// Sent with the session id to the dispatcher by Push; the other dispatcher calls in this
        /// class pass fixed strings instead.
        /// </summary>
        public readonly string AppVersion = "2.6.6";
        /// <summary>
        /// Used as the session id in Push's dispatcher call and as the id of the lint workspace
        /// info.
        /// </summary>
        private string AppSessionUID = "noSinaClient";
        /// <summary>
        /// One process-wide logging instance shared by all commands.
        /// </summary>
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;
        private string RootPath;
        private string SinaPath;
        private string PluginPath;
        /// <summary>
        /// Parsed from the hub URI in SetConfig; every hub and dispatcher call goes through it.
        /// </summary>
        private Uri DispatcherUri;
        private bool HouseKeeping;
        private IDictionary<string, int> Logging;
        /// <summary>
        /// Shared workspace manager; Build, Push, Pull's retag step and the lint helper work in it,
        /// unlike the per-call managers that Install, Update and Delete create.
        /// </summary>
        private Mivavia.Workspace.Manager Workspace;
        private Mivavia.Workspace.Info lintWorkspaceInfo;
        /// <summary>
        /// Hub client for dispatcher, login, pull, push and search calls; Login swaps in a fresh
        /// instance.
        /// </summary>
        private IHubLib HubLibObject = new HubLib();
        /// <summary>
        /// When false, Pull treats destinationPath as a directory and appends the package file
        /// name. Install, Update and Delete set it to false, and no code here sets it back, so
        /// later Pull calls on the same instance keep that behaviour.
        /// </summary>
        private bool pullFlag = true;

        /// <summary>
        /// Only "mivavia/kubeops/sina/user/v2" sources can be built; any other apiversion throws
        /// after the source file has been validated.
        /// </summary>
        public Mivavia.Fio.ITree Build(string sourcePath, string targetPath)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(this.SinaPath, HouseKeeping);

            Mivavia.Fio.IFile fileContainer = new Mivavia.Fio.File();
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            // The source is read only long enough to validate it into a tree, and the stream is
            // closed straight after.
            FileStream packageFileStream = File.OpenRead(sourcePath);
            fileContainer.Tree = FileValidator.Validate(packageFileStream);
            packageFileStream.Close();

            string version = fileContainer.Tree.GetElement("apiversion");
            if (version == "mivavia/kubeops/sina/user/v2")
            {
                // Create the Sina-workspace with the -h/-r flag.
                Workspace = new Mivavia.Workspace.Manager(this.SinaPath, HouseKeeping);
                // building the package
                KubeOps.SinaLib.Build build = new KubeOps.SinaLib.Build(Log, Workspace, PluginPath);
                // The build runs in the workspace created just above, which is cleaned once the
                // result is known.
                returnTree = build.BuildV2(fileContainer, targetPath);

                // A result without an 'error' element counts as success and gets an Info message
                // added; otherwise the tree is returned as built.
                if (returnTree.GetElement("error") == null)
                {
                    returnTree.SetElement("Info", "Package build was successful.");
                }

                //remove Workspace to free resources.
                Workspace.Cleanup();
            }
            else
            {
                throw new Exception("Validation failed." +
                                    "ApiVersion " + version + " is not supported.");
            }
            
            return returnTree;
        }

        public Mivavia.Fio.ITree Create(string destinationPath)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);
            KubeOps.SinaLib.Create create = new KubeOps.SinaLib.Create();
            // Creation is delegated entirely, and the returned tree passes through unchanged.
            Mivavia.Fio.ITree returnTree = create.DoCreate(destinationPath);
            return returnTree;
        }

        public Mivavia.Fio.ITree Delete(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);
            
            // With no registry given, the dispatcher's public registry is used, reduced to its
            // host part: 'host/a/b' splits into 'host', 'a', 'b' and 'host' is kept. A missing
            // public_registry element throws NullReferenceException.
            if (string.IsNullOrEmpty(sourceRegistry))
            {
                var responseTree = this.HubLibObject.GetDispatcherResponse(
                    this.DispatcherUri, "4", "2.6", "");
                sourceRegistry = responseTree.GetElement("public_registry");
                var array = sourceRegistry?.Split("/") ?? throw new NullReferenceException();
                sourceRegistry = array[0];
            }
            
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            FileStream packageStream = null;
            // This per-call manager is cleaned on every exit below, including each throw path.
            Mivavia.Workspace.Manager workspace = new Mivavia.Workspace.Manager(this.SinaPath, HouseKeeping);
            // The cache workspace receives the pulled package file.
            Mivavia.Workspace.Info cacheWorkspceDir = workspace.Create("cache");

            // Switches Pull into directory mode so it writes cache/<name>_<version>.sina, the file
            // looked up below.
            pullFlag = false;

            // A local source must exist before anything else is done; a null or empty path skips
            // this check.
            if (!string.IsNullOrEmpty(sourcePath) && isLocal && !File.Exists(sourcePath))
            {
                workspace.Cleanup();
                throw new Exception("local sina package " + sourcePath + " does not exist.");
            }

            // Only null falls back to 'default'; an empty string is passed on as given.
            if (nameSpace == null)
            {
                nameSpace = "default";
            }

            if (sourcePath != null && !isLocal)
            {

                // With retag true, Pull also runs the retag step on the downloaded file using the
                // resolved registry host.
                Pull(sourcePath, new DirectoryInfo(cacheWorkspceDir.Path).ToString(), sourceRegistry, hub, true);

                // the package is already there with the pull codes format.
                string packageName = Path.Combine((sourcePath.Split("/").Last().
                    Replace(":", "_")) + ".sina");
                // Mirrors Pull's naming: 'owner/app:1.2' gives last segment 'app:1.2', the colon
                // becomes an underscore, and 'app_1.2.sina' is looked for in the cache directory.
                string packagePath = Path.Combine(cacheWorkspceDir.Path, packageName);
                if (!File.Exists(packagePath))
                {
                    workspace.Cleanup();
                    throw new AppException(99, cacheWorkspceDir.Path + " " + packageName + " does not exist.");
                }

                // normal stream for specified type.
                packageStream = File.OpenRead(packagePath);
            }
            else if (isLocal)
            {
                // The local path was already checked for existence above.
                packageStream = File.OpenRead(sourcePath);
            }
            else
            {
                // Reached only when sourcePath is null and isLocal is false.
                workspace.Cleanup();
                throw new AppException(1000, "Error on read package from delete package.");
            }

            Mivavia.Workspace.Info GzTarExtract;
            try
            {
                // Any extraction failure is reported as an invalid package after the stream and
                // workspace are released.
                GzTarExtract = workspace.CreateAndExtractTgz("delete", packageStream);
            }
            catch (Exception)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Package is not a valid sina package.");
            }

            // package.yaml must sit at the root of the extracted archive; validation turns it into
            // the key tree checked next.
            Mivavia.Fio.ITree packageYaml = FileValidator.Validate(File.OpenRead(GzTarExtract.Path + "/package.yaml"));
            // Only a top-level "delete" key counts as a delete section, not a nested key such as a
            // file named after it.
            if (packageYaml.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "delete") == null)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Error on deleting package. There is no delete-section for this package.");
            }
            
            // Every values file must exist. The first missing one aborts the command after the
            // streams already opened for earlier files are closed.
            List<FileStream> userValuesStreams = new List<FileStream>();
            if (valuesFiles != null && valuesFiles.Length != 0)
            {
                foreach (string value in valuesFiles)
                {
                    if (File.Exists(value))
                    {
                        userValuesStreams.Add(File.OpenRead(value));
                    }
                    else
                    {
                        userValuesStreams.ForEach(stream => stream.Close());
                        packageStream.Close();
                        workspace.Cleanup();
                        throw new AppException(1000, String.Format("{0} not found", value));
                    }
                }

            }

            // The finally block releases the package and values streams and the workspace whether
            // or not the deletion succeeds.
            try
            {
                // Start package deletion
                KubeOps.SinaLib.Delete delete = new KubeOps.SinaLib.Delete();
                // Deletion runs only the v4 handler, with the namespace and deployment name passed
                // through; the package's apiversion is not checked here.
                delete.APIV4(GzTarExtract.Path, packageYaml, PluginPath, SinaPath,
                    userValuesStreams, nameSpace, deploymentName);
            }
            finally
            {
                //remove Workspace to free resources.
                userValuesStreams.ForEach(stream => stream.Close());
                packageStream.Close();
                workspace.Cleanup();
            }
            // Reached only if the handler returned without throwing.
            returnTree.SetElement("delete", "Delete successful");
            return returnTree;
        }

        public Mivavia.Fio.ITree Install(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);

            // Same registry resolution as Delete, splitting on the character '/'.
            if (string.IsNullOrEmpty(sourceRegistry))
            {
                var responseTree = this.HubLibObject.GetDispatcherResponse(
                    this.DispatcherUri, "4", "2.6", "");
                sourceRegistry = responseTree.GetElement("public_registry");
                var array = sourceRegistry?.Split('/') ?? throw new NullReferenceException();
                sourceRegistry = array[0];
            }
            
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            FileStream packageStream = null;
            Mivavia.Workspace.Manager workspace = new Mivavia.Workspace.Manager(this.SinaPath, HouseKeeping);
            // Pulled packages land here before extraction.
            Mivavia.Workspace.Info cacheWorkspceDir = workspace.Create("cache");

            pullFlag = false;

            if (!string.IsNullOrEmpty(sourcePath) && isLocal && !File.Exists(sourcePath))
            {
                workspace.Cleanup();
                throw new Exception("local sina package " + sourcePath + " does not exist.");
            }

            if (nameSpace == null)
            {
                nameSpace = "default";
            }
            
            // Filled below with the hub part of the stored package reference.
            var hubpath = string.Empty;

            if (sourcePath != null && !isLocal)
            {
                // Same pull-and-lookup scheme as Delete: the file must end up as
                // cache/<name>_<version>.sina.
                Pull(sourcePath, new DirectoryInfo(cacheWorkspceDir.Path).ToString(), sourceRegistry, hub, true);

                // the package is already there with the pull codes format.
                string packageName = Path.Combine((sourcePath.Split("/").Last().
                    Replace(":", "_")) + ".sina");
                string packagePath = Path.Combine(cacheWorkspceDir.Path, packageName);

                if (!File.Exists(packagePath))
                {
                    workspace.Cleanup();
                    throw new AppException(99, cacheWorkspceDir.Path + " " + packageName + " does not exist.");
                }

                // normal stream for specified type.
                packageStream = File.OpenRead(packagePath);
            }
            else if (isLocal)
            {
                // The local path's existence was checked above.
                packageStream = File.OpenRead(sourcePath);
            }
            else
            {
                workspace.Cleanup();
                throw new AppException(1000, "Error on read package from delete package.");
            }

            Mivavia.Workspace.Info GzTarExtract;
            try
            {
                // Extraction uses the local workspace whose cache holds the pulled file, so every
                // path out of Install cleans both up.
                GzTarExtract = workspace.CreateAndExtractTgz("install", packageStream);
            }
            catch (Exception)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Package is not a valid sina package.");
            }

            Mivavia.Fio.ITree packageYaml = FileValidator.Validate(File.OpenRead(GzTarExtract.Path + "/package.yaml"));
            // Install and Update both require a top-level 'installation' key; Install has no other
            // section check.
            if (packageYaml.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "installation") == null)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Error on installing package. There is no install-section for this package.");
            }

            List<FileStream> userValuesStreams = new List<FileStream>();
            if (valuesFiles != null && valuesFiles.Length != 0)
            {
                foreach (string valueFile in valuesFiles) 
                {
                    if (File.Exists(valueFile))
                    {
                        userValuesStreams.Add(File.OpenRead(valueFile));
                    }
                    else
                    {
                        userValuesStreams.ForEach(stream => stream.Close());
                        packageStream.Close();
                        workspace.Cleanup();
                        throw new AppException(1000, String.Format("{0} not found", valueFile));
                    }
                }
            }

            // A local install records both hub and hub path as 'local'; a remote one keeps the hub
            // argument and takes the owner segment, so 'owner/app:1.2' gives 'owner'.
            if (isLocal)
            {
                hubpath = "local";
                hub = "local";
            }
            else
            {
                hubpath = sourcePath.Split("/").First();
            }

            // The stored reference joins the hub path with name:version from package.yaml, e.g.
            // 'owner' and 'app:2.0' give owner/app:2.0 using the platform's path separator.
            string packagename = (string)packageYaml.GetElement("name") + ":" + (string)packageYaml.GetElement("version");
            string deploymentpath = Path.Combine(hubpath, packagename);

            // Resolves the deployment name, generating one if none was given; the result is the
            // storage key and, for v2 and v3 packages, the namespace passed to the installer.
            var ns = ValidateOrGenerateStorageNamespace(deploymentName);
            // The deployment record is written before any installer runs.
            SaveDeployment(ns, hub, deploymentpath);

            Log.Debug1("install", "installation package", false);
            string version = packageYaml.GetElement("apiversion");
            Log.Debug3("default", "ApiVersion: " + version, false);
            Install install;
            try
            {
                install = new KubeOps.SinaLib.Install();
                // v2 and v3 handlers get the deployment name in place of a namespace; v4 gets the
                // requested namespace and the deployment name separately. Any other apiversion
                // returns a tree saying so instead of throwing, still passing through the finally
                // block.
                switch (version)
                {
                    case "mivavia/sina/package/v2":
                        install.APIV2(GzTarExtract.Path, packageYaml, PluginPath,
                            SinaPath, userValuesStreams, ns);
                        break;
                    case "mivavia/kubeops/sina/package/v3":
                        install.APIV3(GzTarExtract.Path, packageYaml, PluginPath,
                            SinaPath, userValuesStreams, ns);
                        break;
                    case "mivavia/kubeops/sina/package/v4":
                        install.APIV4(GzTarExtract.Path, packageYaml, PluginPath,
                            SinaPath, userValuesStreams, nameSpace, ns);
                        break;
                    default:
                        returnTree.SetElement("install", "apiversion not found");
                        return returnTree;
                }
            }
            finally
            {
                // Cleans both the shared Workspace field and this call's own manager, after
                // closing every stream opened above.
                userValuesStreams.ForEach(stream => stream.Close());
                packageStream.Close();
                // remove Workspace to free resources.
                Workspace.Cleanup();
                workspace.Cleanup();
            }

            returnTree.SetElement("install", "Installation successful");
            return returnTree;
        }
        
        /// <summary>
        /// The result is logged only and the method always returns null. Only user packages
        /// ("mivavia/kubeops/sina/user/v2", the sources that Build accepts) are checked; sources
        /// with any other apiversion are reported as successful.
        /// </summary>
        public Mivavia.Fio.ITree Lint(string sourcePath)
        {
            // Stays true unless a section check fails, and decides which final log line is
            // written.
            var errorFlag = true;

            Mivavia.Fio.ITree packageTree = new Mivavia.Fio.Tree();
            Mivavia.Fio.ITree partialTree = new  Mivavia.Fio.Tree();
            // The source is only read and validated; no workspace or pre-cleanup is involved until
            // a section is checked.
            FileStream packageFileStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read);
            packageTree = FileValidator.Validate(packageFileStream);
            packageFileStream.Close();

            var version = packageTree.GetElement("apiversion");
            
            switch (version)
            {
                // 'v1' sources are accepted without checks.
                case ("v1"):
                    break;
                // user package v2 analysis
                case ("mivavia/kubeops/sina/user/v2"):

                    // Matching uses substring containment, so any key containing
                    // 'installation.tasks' enables this check. The task list goes under 'run' in a
                    // partial tree, which each later section overwrites.
                    if (packageTree.GetAllKeys().FirstOrDefault(s => s.Contains("installation.tasks")) != null)
                    {
                        partialTree.SetList("run", packageTree.GetList("installation.tasks"));
                        if (!batchengineLint(partialTree))
                        {
                            Log.Error("lint", "Validation of installation failed.", false);
                            errorFlag = false;
                        }
                    }

                    // Runs even if the installation check failed, so every failing section is
                    // logged.
                    if (packageTree.GetAllKeys().FirstOrDefault(s => s.Contains("update.tasks")) != null)
                    {
                        partialTree.SetList("run", packageTree.GetList("update.tasks"));
                        if (!batchengineLint(partialTree))
                        {
                            Log.Error("lint", "Validation of update failed.", false);
                            errorFlag = false;
                        }
                    }
                    // Same pattern for the delete tasks; each section gets its own temporary lint
                    // workspace.
                    if (packageTree.GetAllKeys().FirstOrDefault(s => s.Contains("delete.tasks")) != null)
                    {
                        partialTree.SetList("run", packageTree.GetList("delete.tasks"));
                        if (!batchengineLint(partialTree))
                        {
                            Log.Error("lint", "Validation of delete failed.", false);
                            errorFlag = false;
                        }
                    }
                    break;
                default:
                    break;
            }
            // A single failed section is enough to log overall failure.
            if (errorFlag)
            {
                Log.Info("lint", "Validation successful.", false);
            }
            else
            {                
                Log.Error("lint", "Validation failed.", false);
            }
            return null;
        }
        
        public Mivavia.Fio.ITree List()
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();

            // get deployments Filter=null --> get GetAll.
            Storage storage = new Storage(SinaPath);
            // Reads every stored deployment, the same records Install saves and Update rewrites.
            List<StorageDataMapper> deployments = storage.GetAllDeployments();

            var table = new ConsoleTable("Deployment", "Package", "PublicHub", "Hub");

            foreach (StorageDataMapper mapper in deployments)
            {
                // A missing hub name becomes empty so the Equals call below cannot throw.
                if (mapper.HubName == null)
                {
                    mapper.HubName = string.Empty;
                }

                string hubName = mapper.HubName.Equals("local") ? "local" : mapper.HubName;

                // The third column shows the record's IsPublic value.
                table.AddRow(mapper.DeploymentName, mapper.Package, mapper.IsPublic, hubName);
            }
            // The table goes to console output as Markdown; the returned tree carries only a
            // status.
            table.Write(Format.MarkDown);
            
            returnTree.SetElement("list", "successful");
            return returnTree;
        }

        public Mivavia.Fio.ITree Login(string user, string password)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);
            // Each login starts from a fresh hub client.
            HubLibObject = new HubLib();
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            try
            {
                // The config path is passed along so the hub client can work with the stored
                // authentication data there.
                HubLibObject.Login(this.DispatcherUri, "4", user, password, SinaPath);
                returnTree.SetElement("Loggedin", true);
                return returnTree;
            }
            catch (AppException)
            {
                // Any AppException from the hub login becomes one generic credentials message;
                // other exception types propagate unchanged.
                throw new AppException(0, "Incorrect username or password.");
            }
        }

        public Mivavia.Fio.ITree Pull(string packageName, string destinationPath, string destinationRegistry = null, string hub = "public", bool retag = false)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);

            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();

            // Append sina-packagename for authentication.
            string authenticationPath = Path.Combine(this.SinaPath, "authentication.yaml");

            // Format package name to storable value
            var result = SplitPackageName(packageName);

            // Missing keys leave the out values null, which the check below rejects.
            result.TryGetValue("username", out var usernameS);
            result.TryGetValue("packagename", out var appnameS);
            result.TryGetValue("version", out var versionS);

            // Inputs without exactly one slash and one colon, e.g. 'owner/app', yield an empty
            // dictionary and fail here.
            if (string.IsNullOrEmpty(usernameS) || string.IsNullOrEmpty(appnameS) || string.IsNullOrEmpty(versionS))
            {
                throw new Exception("Package '" + packageName + "' is invalid. Package must be packageowner/packagename:version");
            }

            // The hub is asked for the file name form, e.g. 'app' and '1.2' become 'app_1.2.sina'.
            appnameS = appnameS + "_" + versionS + ".sina";

            // check if the parameter is set to return the packagecode and only use it as an dependecies pull
            if (!pullFlag)
            {
                // In directory mode the file name is appended, giving e.g. cache/app_1.2.sina, the
                // path Install, Update and Delete then open.
                destinationPath = Path.Combine(destinationPath, appnameS); 
            }
            
            // Only null triggers the lookup, and the full public registry value is used here, not
            // just its host part.
            if (destinationRegistry == null)
            {
                var responseTree = this.HubLibObject.GetDispatcherResponse(this.DispatcherUri, "4", "2.6", "");
                destinationRegistry = responseTree.GetElement("public_registry");
            }

            try
            {
                // Call pull hubInterface
                this.HubLibObject.Pull(this.DispatcherUri, "4", hub, usernameS, appnameS, versionS, authenticationPath,
                    destinationPath);
            }
            catch (Exception ex)
            {
                // Hub failures are mapped by their exact message text for 401, 404, 406 and 429;
                // any other text lands in the last branch as an unknown error, with the original
                // message logged at debug level in every case.
                if (ex.Message == "The remote server returned an error: (401) Unauthorized.")
                {
                    Log.Debug1("pull", ex.Message, false);
                    throw new Exception("Unauthorized, please login first.");
                }
                else if (ex.Message == "The remote server returned an error: (404) Not Found.")
                {
                    Log.Debug1("pull", ex.Message, false);
                    throw new Exception("Package " + packageName + " does not exist");
                }
                else if (ex.Message == "The remote server returned an error: (406) Not Acceptable.")
                {
                    Log.Debug1("pull", ex.Message, false);
                    throw new Exception("Private Hub of " + hub + " or Package " + packageName + " does not exist");
                }
                else if (ex.Message == "The remote server returned an error: (429) To Many Requests.")
                {
                    Log.Debug1("pull", ex.Message, false);
                    throw new Exception("Reached Downloadlimit, cannot pull more Packages");
                }
                else
                {
                    Log.Debug1("pull", ex.Message, false);
                    throw new Exception("Unknow error occurred: " + ex.Message);
                }
            }

            if (retag)
            {
                KubeOps.SinaLib.Pull.Pull pullLogic = new KubeOps.SinaLib.Pull.Pull();
                // Retagging works on the downloaded file through the shared Workspace field, with
                // the registry resolved above.
                pullLogic.Run(destinationPath, Workspace, HouseKeeping, PluginPath, destinationRegistry, retag);
            }

            returnTree.SetElement("Pulled", "Pulled Package " + packageName + " succesful");
            return returnTree;
        }

        public Mivavia.Fio.ITree Push(string sourcePath, string hub, string destinationRegistry = null, bool retag = false)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);

            string imageURI = string.Empty;
            // This dispatcher call sends the session id and app version, unlike the fixed strings
            // used elsewhere.
            var responseTree = this.HubLibObject.GetDispatcherResponse(this.DispatcherUri, "4", this.AppSessionUID, this.AppVersion);

            Authentication authen = new Authentication(SinaPath);
            JsonWebTokenHelper jwtH = new JsonWebTokenHelper();
            // The stored token is parsed up front, since its user name forms part of the image
            // URI.
            PayloadModel pm = jwtH.ParseToken(authen.Token);

            try
            {
                // A private push builds registry plus hub plus user, e.g. 'reg/', 'team' and
                // 'owner' give 'reg/team/owner/'; a public push is the public registry plus the
                // user.
                if (authen.Token != null && hub != "public")
                {
                    imageURI = responseTree.GetElement("private_registry");
                    imageURI = imageURI + hub + "/";
                    imageURI = imageURI + pm.UserName + "/";
                    Log.Info("push", "Push to Private Registry " + imageURI, false);
                }
                else
                {
                    imageURI = responseTree.GetElement("public_registry");
                    imageURI = imageURI + pm.UserName + "/";
                    Log.Debug1("push", "Push to public Registry" + imageURI, false);
                }

                // A missing token is only logged; the push still continues.
                if (authen.Token == null)
                {
                    Log.Error("push", "Push command requires login.", false);
                }
            }
            catch (NullReferenceException)
            {
                // A NullReferenceException in the URI setup, such as from a missing token payload,
                // becomes AppException 400.
                throw new AppException(400, "Sina CLI cannot setup registry correctly.");
            }
            
            // By preference, unzip into temp-folder let the following routine load the file from there.
            byte[] gzTarFileBytesLoad = System.IO.File.ReadAllBytes(sourcePath);
            // The whole archive is loaded into memory and extracted into the shared Workspace
            // field, which the finally block below cleans.
            Stream gzTarStream = new MemoryStream(gzTarFileBytesLoad);
            Mivavia.Workspace.Info checkWorkspaceGzTar = Workspace.CreateAndExtractTgz("package", gzTarStream);
            gzTarStream.Close();
            string packageFilePath = Path.Combine(checkWorkspaceGzTar.Path, "package.yaml");

            Mivavia.Fio.IFile packageFile = new Mivavia.Fio.File();
            // package.yaml at the archive root supplies the apiversion that picks the push
            // handler.
            packageFile.Reader.Read(packageFilePath);

            string version = packageFile.Tree.GetElement("apiversion");

            KubeOps.SinaLib.PushLogic.Push push = new KubeOps.SinaLib.PushLogic.Push();
            string packageTreeTarBall;
            // Only v3 and v4 packages can be pushed; each handler returns the tarball passed to
            // the hub.
            switch (version)
            {
                case "mivavia/kubeops/sina/package/v3":
                    packageTreeTarBall = push.APIV3(checkWorkspaceGzTar.Path, imageURI, PluginPath);
                    break;
                case "mivavia/kubeops/sina/package/v4":
                    packageTreeTarBall = push.APIV4(checkWorkspaceGzTar.Path, imageURI, PluginPath);
                    break;
                default:
                    throw new AppException(99, "Apiversion is not supported.");
            }

            try
            {
                // Call push hubInterface
                this.HubLibObject.Push(this.DispatcherUri, "4", hub, packageTreeTarBall,
                    Path.Combine(this.SinaPath, "authentication.yaml"));
            }
            catch (Exception e)
            {
                // The error is logged and rethrown with its original stack.
                Log.Error("push", e.Message, false);
                throw;
            }
            finally
            {
                // Cleans the shared workspace after the hub push, whether it succeeded or failed.
                Workspace.Cleanup();
            }

            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            returnTree.SetElement("push", "successful");
            return returnTree;
        }

        public Mivavia.Fio.ITree Search(string filter, string hub)
        {
            // Workspaces are shared.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);

            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            Mivavia.Fio.ITree searchTree = new Mivavia.Fio.Tree();

            // Hub errors come back as text under 'search' rather than as exceptions, so callers
            // must inspect the value.
            try
            {
                this.HubLibObject.Search(this.DispatcherUri, "4", hub, SinaPath, filter);
                searchTree.SetElement("search", "successful");
                return searchTree;
            }
            catch (Exception e)
            {
                searchTree.SetElement("search", "Error while calling hub: " + e.Message);
                return searchTree;
            }
        }

        public Mivavia.Fio.ITree Update(string sourcePath, string sourceRegistry, string[] valuesFiles, bool isLocal, string hub = "public", string deploymentName = null, string nameSpace = null)
        {
            // Workspaces are shared between commands.
            // But a workspace must be delete to free resource.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);

            if (string.IsNullOrEmpty(sourceRegistry))
            {
                var responseTree = this.HubLibObject.GetDispatcherResponse(
                    this.DispatcherUri, "4", "2.6", "");
                sourceRegistry = responseTree.GetElement("public_registry");
                var array = sourceRegistry?.Split("/") ?? throw new NullReferenceException();
                sourceRegistry = array[0];
            }
            
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            FileStream packageStream = null;
            Mivavia.Workspace.Manager workspace = new Mivavia.Workspace.Manager(this.SinaPath, HouseKeeping);
            Mivavia.Workspace.Info cacheWorkspceDir = workspace.Create("cache");

            pullFlag = false;

            if (!string.IsNullOrEmpty(sourcePath) && isLocal && !File.Exists(sourcePath))
            {
                workspace.Cleanup();
                throw new Exception("local sina package " + sourcePath + " does not exist.");
            }

            if (nameSpace == null)
            {
                nameSpace = "default";
            }
            
            // User does not give any parameter
            if (string.IsNullOrEmpty(sourcePath))
            {
                // Reached when sourcePath is null or empty, so the message quotes an empty name;
                // no exception is thrown.
                returnTree.SetElement("update", "Package '" + sourcePath + "' does not exists.");
                workspace.Cleanup();
                return returnTree;    
            }

            var hubpath = string.Empty;

            // The package has to be pulled.
            if (!string.IsNullOrEmpty(sourcePath) && !isLocal)
            {
                // Same pull-and-lookup scheme as Install: the package must land at
                // cache/<name>_<version>.sina.
                Pull(sourcePath, new DirectoryInfo(cacheWorkspceDir.Path).ToString(), sourceRegistry, hub, true);

                // the package is already there with the pull codes format.
                string packageName = Path.Combine((sourcePath.Split("/").Last().
                    Replace(":", "_")) + ".sina");
                string packagePath = Path.Combine(cacheWorkspceDir.Path, packageName);

                if (!File.Exists(packagePath))
                {
                    workspace.Cleanup();
                    throw new AppException(99, cacheWorkspceDir.Path + " " + packageName + " does not exist.");
                }

                // normal stream for specified type.
                packageStream = File.OpenRead(packagePath);
            }
            else if (isLocal)
            {
                // The local path's existence was checked above.
                packageStream = File.OpenRead(sourcePath);
            }
            else
            {
                workspace.Cleanup();
                throw new AppException(1000, "Error on read package from update package.");
            }

            Mivavia.Workspace.Info GzTarExtract;
            try
            {
                GzTarExtract = workspace.CreateAndExtractTgz("update", packageStream);
            }
            catch (Exception)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Package is not a valid sina package.");
            }

            Mivavia.Fio.ITree packageYaml = FileValidator.Validate(File.OpenRead(GzTarExtract.Path + "/package.yaml"));
            // Update also requires a top-level 'installation' key.
            if (packageYaml.GetAllKeys().FirstOrDefault(s => s.Split('.')[0] == "installation") == null)
            {
                packageStream.Close();
                workspace.Cleanup();
                throw new AppException(1000, "Error on updating package. There is no update-section for this package.");
            }

            List<FileStream> userValuesStreams = new List<FileStream>();
            if (valuesFiles != null && valuesFiles.Length != 0)
            {
                foreach (string valuesFile in valuesFiles)
                {
                    if (File.Exists(valuesFile))
                    {
                        userValuesStreams.Add(File.OpenRead(valuesFile));
                    }
                    else
                    {
                        userValuesStreams.ForEach(stream => stream.Close());
                        packageStream.Close();
                        workspace.Cleanup();
                        throw new AppException(1000, String.Format("{0} not found", valuesFile));
                    }
                }           
            }

            // Unlike Install, the hub argument itself stays unchanged for local packages; only the
            // hub path becomes 'local'.
            if (isLocal)
            {
                hubpath = "local";
            }
            else
            {
                hubpath = sourcePath.Split("/").First();
            }
            string packagename = (string)packageYaml.GetElement("name") + ":" + (string)packageYaml.GetElement("version");
            string deploymentpath = Path.Combine(hubpath, packagename);

            try
            {
                // Only a saved deployment can be updated: an unknown or empty name throws here,
                // before the update runs.
                Storage storage = new Storage(SinaPath);
                storage.GetDeploymentByDeploymentname(deploymentName);
                KubeOps.SinaLib.Update update = new KubeOps.SinaLib.Update();
                // The v4 update handler gets the requested namespace and the existing deployment
                // name.
                update.APIV4(GzTarExtract.Path, packageYaml, PluginPath, SinaPath,
                    userValuesStreams, nameSpace, deploymentName);

                // The record is rewritten only after the update handler returns; if it throws, the
                // old record stays.
                storage.UpdateDeployment(deploymentName, deploymentpath, hub);
            }
            finally
            {
                userValuesStreams.ForEach(stream => stream.Close());
                packageStream.Close();
                workspace.Cleanup();
            }

            returnTree.SetElement("update", "Update successful");
            return returnTree;
        }
        
        public Mivavia.Fio.ITree Version()
        {
            // Runs the same pre-cleanup as the other commands before building the reply.
            WorkspaceCleanup.PreCleanup(SinaPath, HouseKeeping);
            var license = "This work is licensed under " +
                                     "Creative Commons Attribution - NoDerivatives 4.0 International License" +
                                     "(see https://creativecommons.org/licenses/by-nd/4.0/legalcode for more details).";
            var company = "© Example Company, Example Street 1, 00000 Exampletown, 2023";
            
            // The license and company texts are returned as elements for the caller to show.
            Mivavia.Fio.ITree returnTree = new Mivavia.Fio.Tree();
            returnTree.SetElement("license", license);
            returnTree.SetElement("company", company);
            return returnTree;
        }

        public void SetConfig(string path, string HubURI, bool housekeeping, IDictionary<string, int> logging, string pluginPath)
        {
            this.RootPath = path;
            // new Uri throws on a malformed hub URI after RootPath is set but before the remaining
            // fields are.
            this.DispatcherUri = new Uri(HubURI);
            this.HouseKeeping = housekeeping;
            this.Logging = logging;
            // All config, storage, authentication and workspace data live under root/sina.
            SinaPath = Path.Combine(RootPath, "sina");

            // Create the Sina-workspace with the -h/-r flag.
            Workspace = new Mivavia.Workspace.Manager(this.SinaPath, housekeeping);
            // The plugin path is passed to every handler and to the lint engine.
            this.PluginPath = pluginPath;
        }

        private string GenerateNamespaceName()
        {
            // A GUID without dashes has 32 hex characters; Remove(6) keeps the first six, so
            // 'a1b2c3d4…' becomes 'a1b2c3'.
            var ns = Guid.NewGuid().ToString().Replace("-", "");

            if (ns.Length > 5)
            {
                ns = ns.Remove(6);
            }

            return ns;
        }

        private string ValidateOrGenerateStorageNamespace(string deploymentname)
        {
            // The same storage as SaveDeployment and List use.
            Storage storage = new Storage(SinaPath);
            var generatename = false;

            // Null, empty or whitespace-only names get a generated name.
            if (string.IsNullOrEmpty(deploymentname) || deploymentname.Trim().Length == 0)
            {
                generatename = true;
                deploymentname = GenerateNamespaceName();
            }
            else
            {
                // A taken user-chosen name throws at once and is never retried.
                if (storage.ExistsDeploymentByDeploymentname(deploymentname))
                {
                    throw new AppException(
                        99, "Deployment name " + deploymentname + " already exists. " +
                            "Please choose a new deployment name");
                }
            }

            // A free name is returned at once; a taken generated name is replaced and checked
            // again, for up to ten checks.
            for (var i = 0; i < 10; i++)
            {
                if (!storage.ExistsDeploymentByDeploymentname(deploymentname))
                {
                    return deploymentname;
                }

                if (generatename)
                {
                    deploymentname = GenerateNamespaceName();
                }

                if (i == 10)
                {
                    throw new AppException(99, "Namespace generator run to long. " +
                                               "Please define a Namespace for the Installation.");
                }
            }

            return deploymentname;
        }

        /// <summary>
        /// Install calls this after the name has been resolved, so this existence check repeats the
        /// one made there.
        /// </summary>
        public void SaveDeployment(string deploymentname, string hub, string packagename)
        {
            // Creating instance of Storage System
            Storage storageSystem = new Storage(SinaPath);

            // Check if the deployment name already exists().
            if (storageSystem.ExistsDeploymentByDeploymentname(deploymentname))
            {
                throw new AppException(1000, "Deployment already exists.");
            }

            // execute storage.
            storageSystem.SaveDeployment(deploymentname, packagename, hub);
        }

        private bool batchengineLint(Mivavia.Fio.ITree runTree)
        {
            Mivavia.Fio.ITree executerParameter = new Mivavia.Fio.Tree();
            // Replaces the shared Workspace field with a new manager, which the finally block
            // cleans.
            Workspace = new Mivavia.Workspace.Manager(this.SinaPath, HouseKeeping);
            this.lintWorkspaceInfo = new Mivavia.Workspace.Info("BatchengineLint", this.PluginPath, this.AppSessionUID);
            // Each lint run gets a fresh temporary workspace for the batch engine.
            Mivavia.Workspace.Info tempRandWorkspaceDir = Workspace.Create("BatchengineLint");

            try
            {
                executerParameter.SetElement("abspluginpath", this.PluginPath);
                // The working path is given with a trailing slash.
                executerParameter.SetElement("absworkingpath", tempRandWorkspaceDir.Path + "/");
                executerParameter.SetElement("absconfigpath", this.SinaPath);
                executerParameter.SetElement("absconfigfilepath", Path.Combine(this.SinaPath, "config.yaml"));

                //  Start Exec.
                Mivavia.Project.BatchEngine.Action action = new Mivavia.Project.BatchEngine.Action(this.PluginPath,
                    new Mivavia.Workspace.Manager(tempRandWorkspaceDir.Path, true), executerParameter);
                // The action gets its own manager rooted at the temporary directory with
                // housekeeping on, and its Lint result becomes this method's result.
                return action.Lint(runTree);
            }
            catch (Exception e)
            {
                // Any exception during setup or linting is logged and counts as a failed check.
                Log.Error("sina", e.Message, false);
                return false;
            }
            finally
            {
               Workspace.Cleanup();
            }
        }

        private IDictionary<string, string> SplitPackageName(string packageName)
        {
            IDictionary<string, string> packageInfo = new Dictionary<string, string>();
            // 'owner/app:1.2' splits into 'owner' and 'app:1.2'.
            string[] splitUserNameOfPackage = packageName.Split("/");

            // Anything other than exactly one slash, e.g. 'a/b/c:1' or 'app:1', yields an empty
            // dictionary.
            if (splitUserNameOfPackage.Length != 2)
            {
                return packageInfo;
            }

            string[] splitVersionOfPackage = splitUserNameOfPackage.Last().Split(":");

            // Likewise exactly one colon after the slash: 'owner/app' or 'owner/app:1:2' yield an
            // empty dictionary.
            if (splitVersionOfPackage.Length != 2)
            {
                return packageInfo;
            }

            string username = splitUserNameOfPackage.First();
            string appname = splitVersionOfPackage.First();
            string version = splitVersionOfPackage.Last();

            // For 'owner/app:1.2' the keys hold 'owner', '1.2' and 'app'.
            packageInfo.Add("username", username);
            packageInfo.Add("version", version);
            packageInfo.Add("packagename", appname);
            return packageInfo;
        }
    }
}
