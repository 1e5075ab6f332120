/*
 * Builds the "update" subcommand. It has the same options and optional package argument as
 * install, except that --dname is required. Its handler picks a local .sina file or a hub package
 * as the source and calls SinaLib.Update with the raw YAML file names, deployment name and
 * namespace. It then logs the "update" element of the result. Unlike install and delete, the
 * handler returns an exit code: 0 on success and 1 when any exception is caught.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "update" command: runs the update section of a package, taken from a local .sina file or
    /// from a hub, for an installed deployment.
    /// </summary>
    public class Update
    {
        /// <summary>
        /// Read when the handler creates the library for each run.
        /// </summary>
        public Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Update(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        public Command Updater()
        {
            // Shared logger instance captured by the handler lambda.
            Manager Log = Manager.Instance;
            Command updateCommand =
                new Command("update", "Updates a deployment with a .sina file and if it is required, download it");
            // With AllowMultipleArgumentsPerToken, "-f a.yaml b.yaml" binds both names into one
            // array.
            updateCommand.Add(
                new Option<string[]>("-f", "YAML File")
                {
                    Name = "fileNames", AllowMultipleArgumentsPerToken = true, IsRequired = false
                });
            updateCommand.Add(
                new Option<string>("-p", "local package")
                {
                    Name = "localPackage",
                    Description = "if a local .sina file is already present, update with it directly",
                    AllowMultipleArgumentsPerToken = false, IsRequired = false
                });
            updateCommand.Add(new Option<string>("--hub", "updates with a sina package from your repository")
                {Name = "hub", AllowMultipleArgumentsPerToken = false});
            // The deployment name is required for update, as for delete.
            updateCommand.Add(new Option<string>("--dname", "set deployment name for update")
                {Name = "deploymentname", IsRequired = true});
            updateCommand.Add(new Option<string>("--namespace", "set kubernetes namespace for update")
                {Name = "namespacename"});
            // Arity 0..1 keeps the package optional to the parser; the handler throws when neither
            // it nor -p is given.
            updateCommand.Add(new Argument<string>("packagename")
                {Name = "packagename", Description = "packagename for downloading", Arity = new ArgumentArity(0, 1)});
            // Parameters are bound by option Name, so the lambda parameter names must stay equal
            // to the Name values set above.
            updateCommand.Handler = CommandHandler.Create<string, string[], string, string, string, string>(
                (packagename, fileNames, localPackage, hub, deploymentname, namespacename) =>
                {
                    try
                    {
                        // There is no usage-text branch here: with neither -p nor a package name,
                        // the handler reaches the final else, logs the error and exits with 1.
                        string packageValue;
                        bool isLocalPackageVal = false;
                        // A local package (-p) takes priority over a package name; with a name,
                        // --hub must also be given.
                        if (localPackage != null)
                        {
                            // Example: "sina update -p app.sina --dname web" gives packageValue
                            // "app.sina" and isLocalPackageVal true.
                            packageValue = localPackage;
                            isLocalPackageVal = true;
                        }
                        else if (packagename != null)
                        {
                            // Values made only of whitespace count as missing, so a hub of " " is
                            // rejected.
                            if (string.IsNullOrWhiteSpace(hub))
                            {
                                throw new AppException(1000, "--hub flag requires parameter");
                            }

                            packageValue = packagename;
                        }
                        else
                        {
                            throw new AppException(1000, "Neither local package or package name was specified.");
                        }

                        SinaLib sinaLib = Application.CreateSinaLib(_config);
                        // The -f names reach the library without an existence check in this
                        // command.
                        ITree res = sinaLib.Update(packageValue, string.Empty, fileNames, isLocalPackageVal, hub,
                            deploymentname, namespacename);
                        Log.Info("sina", (string) res.GetElement("update"));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("sina", ex.Message);
                        // Failures give exit code 1, so scripts can detect them.
                        return 1;
                    }

                    return 0;
                });

            return updateCommand;
        }
    }
}
