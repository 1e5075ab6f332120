/*
 * Writes two fixed YAML texts into a given folder and returns a tree holding one summary message.
 * The package text lists template.yaml under includes.files and applies it on installation and
 * update and deletes it on delete, so the two files only work together.
 */
using System.IO;
using Mivavia.Fio;
using File = System.IO.File;

namespace KubeOps.SinaLib
{
    /// <summary>
    /// Writes a starter package.yaml and the template.yaml it includes, ready for "sina build".
    /// </summary>
    public class Create
    {
        private Mivavia.Logging.Manager Log = Mivavia.Logging.Manager.Instance;

        private const string PackageYaml = @"apiversion: mivavia/kubeops/sina/user/v2
name: example
description: Describe your package here.
version: 0.1.0
includes:
  files:
    template: template.yaml
installation:
  tasks:
    - task: apply
      file: template
update:
  tasks:
    - task: apply
      file: template
delete:
  tasks:
    - task: delete
      file: template
";

        private const string TemplateYaml = @"apiVersion: v1
kind: ConfigMap
metadata:
  name: example
data:
  greeting: hello
";

        public ITree DoCreate(string destinationPath)
        {
            ITree returnTree = new Tree();
            string packagePath = Path.Combine(destinationPath, "package.yaml");
            string templatePath = Path.Combine(destinationPath, "template.yaml");
            // WriteAllText overwrites an existing package.yaml and needs the folder to exist
            // already; if this write throws, template.yaml is never written.
            File.WriteAllText(packagePath, PackageYaml);
            Log.Info("create", "Created " + packagePath, false);
            File.WriteAllText(templatePath, TemplateYaml);
            Log.Info("create", "Created " + templatePath, false);
            returnTree.SetElement("create", "Created package.yaml and template.yaml.");
            return returnTree;
        }
    }
}
