/*
 * Keeps a record of deployments (package, hub name and an isprivate flag, keyed by deployment
 * name) in deployment.yaml under the sina folder. The constructor loads the file into one
 * in-memory tree, or starts an empty "data" section if the file is absent. Each save, update or
 * delete changes that tree and at once writes the whole file back. Lookups read the same tree and
 * return StorageDataMapper values.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Mivavia.Fio;
using Newtonsoft.Json.Linq;
using Mivavia.Logging;
namespace KubeOps.SinaLib
{
    public class Storage
    {
        private Manager Log = Manager.Instance;
        /// <summary>
        /// Fixed when the object is built: the sina folder joined with deployment.yaml; every write
        /// goes to this path.
        /// </summary>
        private string deploymentFilePath;
        /// <summary>
        /// Holds the whole file in memory; DeleteDeployment swaps in a new instance, so other
        /// methods must read it through this field each time.
        /// </summary>
        private IFile DeploymentFile;
        public Storage(string sinaPath)
        {
            deploymentFilePath = Path.Combine(sinaPath, "deployment.yaml");
            DeploymentFile = new Mivavia.Fio.File();
            if (System.IO.File.Exists(deploymentFilePath))
            {
                DeploymentFile.Reader.Read(deploymentFilePath);
            }
            else
            {
                // A new store gets an empty data section, so later lookups under "data" have a
                // subtree to read; nothing is written to disk until the first change.
                DeploymentFile.Tree.SetSubTree("data", new Tree());
            }
        }

        /// <summary>
        /// Builds a fresh tree with only package and hubname, stores it under data and the
        /// deployment name, then writes the whole file; it returns true on every path that reaches
        /// the end.
        /// </summary>
        public bool SaveDeployment(string deploymentname, string packagename, string hubname)
        {
            var tree = new Tree();
            tree.SetElement("package", packagename);
            tree.SetElement("hubname", hubname);
            DeploymentFile.Tree.SetSubTree(
                    "data",
                    deploymentname,
                    tree
                );
            Log.Debug1(Manager.channelDefault, "Writing deployment to " + deploymentFilePath);
            DeploymentFile.Writer.Write(deploymentFilePath);
            return true;
        }
        public bool UpdateDeployment(string deploymentname, string packagename, string isPublic)
        {
            // Only a saved deployment counts, so a name that merely is part of a key is not present.
            if(!ExistsDeploymentByDeploymentname(deploymentname)){
                return false;
            } else {
                // Overwrite saved informations
                DeploymentFile.Tree.SetElement("data." + deploymentname + ".package",packagename);
                DeploymentFile.Tree.SetElement("data." + deploymentname + ".isprivate",isPublic);
                DeploymentFile.Writer.Write(deploymentFilePath);
                Log.Debug1(Manager.channelDefault, "Deployment " + deploymentname + " in package " + packagename + "updated. Package is private: " + isPublic);
                Log.Debug1(Manager.channelDefault, "File: " + deploymentFilePath + " updated");
                return true;
            }
            
        }

        public bool DeleteDeployment(string deploymentname)
        {
            // Goes through JSON: the tree's map text is parsed into a JObject, so Json.NET can
            // find and remove a node.
            var DeploymentFileJObject = JObject.Parse(DeploymentFile.Tree.Map.ToString());
        
            // Searches properties at any depth, not only direct children of data, and takes the
            // value of the first one whose name matches.
            var tokens = DeploymentFileJObject.Descendants()
                .Where(t => t.Type == JTokenType.Property && ((JProperty)t).Name == deploymentname)
                .Select(p => ((JProperty)p).Value);
            var path = tokens.FirstOrDefault();
            if (path != null) {
                // The value's Path leads back to that value; removing its Parent removes the whole
                // name-value property.
                var token = DeploymentFileJObject.SelectToken(path.Path);
                token.Parent.Remove();
            }
            else
            {
                return false;
            }
            
            var permanentDeploymentFile = DeploymentFileJObject.ToString();
            // The edited JSON is turned into UTF-8 bytes and read into a new file object, which
            // replaces DeploymentFile before the write, so later calls see the removal.
            var deploymentFileStream = new Mivavia.Fio.File();

            byte[] permanentByteArray = System.Text.Encoding.UTF8.GetBytes(permanentDeploymentFile);
            deploymentFileStream.Reader.Read(permanentByteArray);
            DeploymentFile = deploymentFileStream;
            DeploymentFile.Writer.Write(deploymentFilePath);
            Log.Debug1(Manager.channelDefault, deploymentname + " removed");
            Log.Debug1(Manager.channelDefault, "File: " + deploymentFilePath + " updated");
            return true;
        }

        public StorageDataMapper GetDeploymentByDeploymentname(string deploymentname)
        {
            // Same check as in UpdateDeployment; a name that only partly matches a key is not found.
            if(!ExistsDeploymentByDeploymentname(deploymentname)) {
                // A missing name is reported by throwing; this method never returns null.
                throw new Exception("Deployment Key \"" + deploymentname + "\" in deployment.yaml not found.");
            }
            var deploymentDataSubtree = DeploymentFile.Tree.GetSubTree("data."+deploymentname);
            string package = deploymentDataSubtree.GetElement("package");
            string hubname = deploymentDataSubtree.GetElement("hubname");
            // Read like the other two elements and passed to the mapper's IsPublic field.
            string isprivate = deploymentDataSubtree.GetElement("isprivate");
            var mapper = new StorageDataMapper(deploymentname, package, hubname, isprivate);
            Log.Debug2(Manager.channelDefault, "Property deploymentname: " + deploymentname);
            Log.Debug2(Manager.channelDefault, "Property Packagename: " + package);
            Log.Debug2(Manager.channelDefault, "Property HubName: " + hubname);
            return mapper;

        }

        public List<StorageDataMapper> GetAllDeployments()
        {
             // Checks that some key contains the text "data"; without one the method throws before
             // reading the subtree.
             if(DeploymentFile.Tree.GetAllKeys().FirstOrDefault(s => s.Contains("data")) == null) {
                throw new Exception("Key \"data\" in packagestorage.yaml not found.");
            }
            var returnValue = new List<StorageDataMapper>();
            IList<string> getAllDataKeys = DeploymentFile.Tree.GetSubTree("data").GetAllKeys();
            IList<string> getAllDeploymentnames = new List<string>();
            // Keys under data are dotted paths, so the part before the first dot is the deployment
            // name: "web.package" and "web.hubname" both give "web".
            foreach(var item in getAllDataKeys) {
                getAllDeploymentnames.Add(item.Split(".").First());
                Log.Debug2(Manager.channelDefault, "Added item: " + item.Split(".").First() + " to deploymentList.");
            }
            // Distinct leaves one name per deployment, so each one is added to the result a single
            // time.
            getAllDeploymentnames = getAllDeploymentnames.Distinct().ToList();
            foreach(var deploymentnameItem in getAllDeploymentnames) {
                string package = DeploymentFile.Tree.GetElement("data."+deploymentnameItem+".package");
                string hubname = DeploymentFile.Tree.GetElement("data."+deploymentnameItem+".hubname");
                string isPublic = DeploymentFile.Tree.GetElement("data."+deploymentnameItem+".isprivate");
                var mapper = new StorageDataMapper(deploymentnameItem, package, hubname, isPublic);
                Log.Debug2(Manager.channelDefault, "Property deploymentnameItem: " + deploymentnameItem);
                Log.Debug2(Manager.channelDefault, "Property package: " + package);
                Log.Debug2(Manager.channelDefault, "Property HubName: " + hubname);
                returnValue.Add(mapper);
            }
            
            return returnValue;
        }

        public bool ExistsDeploymentByDeploymentname(string deploymentname)
        {
            // Each stored deployment is compared by the part of its keys before the first dot.
            return DeploymentFile.Tree.GetSubTree("data").GetAllKeys().Any(s => s.Split(".").First().Equals(deploymentname));
        }

    }

    /// <summary>
    /// Plain holder of one deployment's values, filled by the constructor and read by callers
    /// through public fields.
    /// </summary>
    public class StorageDataMapper
    {
        public string DeploymentName;
        public string Package;
        public string HubName;
        /// <summary>
        /// Filled from the stored isprivate element by both getters in Storage.
        /// </summary>
        public string IsPublic;

        public StorageDataMapper(string deploymentname, string package, string hubname, string ispublic) 
        {
            DeploymentName = deploymentname;
            Package = package;
            HubName = hubname;
            IsPublic = ispublic;
        }

    }


}
