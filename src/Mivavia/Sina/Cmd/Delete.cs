/*
 * Builds the "delete" subcommand. It declares the options and the optional package argument. Its
 * handler checks the inputs, picks either a local .sina file or a hub package as the source, and
 * then calls SinaLib.Delete with the deployment name and namespace. When no package is given at
 * all, a help text written by hand is printed instead. Every exception inside the handler is
 * logged with its message and not rethrown, so the handler finishes normally even when the delete
 * fails.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    public class Delete
    {
        /// <summary>
        /// Configuration handed to Application.CreateSinaLib each time the handler runs.
        /// </summary>
        private Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Delete(string kubeopsroot, Config config)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        /// <summary>
        /// "delete" command: runs the delete section of a package taken either from a local .sina
        /// file or from a hub.
        /// </summary>
        public Command DeleteHandler()
        {
            // Shared logger instance captured by the handler lambda; results and errors of this
            // command are written to it under the "sina" category.
            Manager Log = Manager.Instance;
            Command deleteCommand =
                new Command("delete", "Runs delete section of a .sina file and if it is required, download it");
            // With AllowMultipleArgumentsPerToken, "-f a.yaml b.yaml" yields both names in one
            // array; the handler checks for both a null and an empty array before touching the
            // files.
            deleteCommand.Add(
                new Option<string[]>("-f", "YAML File")
                {
                    Name = "fileNames", AllowMultipleArgumentsPerToken = true, IsRequired = false
                });
            // -p names a .sina file already on disk; when it is given it wins over the package
            // argument, and --hub is not demanded.
            deleteCommand.Add(
                new Option<string>("-p", "local file")
                {
                    Name = "localPackage",
                    Description = "if a local .sina file is already present, run delete directly",
                    AllowMultipleArgumentsPerToken = false, IsRequired = false
                });
            // --hub names the repository to fetch from; it is only demanded when the package comes
            // by name rather than through -p.
            deleteCommand.Add(
                new Option<string>("--hub", "run delete section a sina package from your repository")
                    {Name = "hub", AllowMultipleArgumentsPerToken = false});
            // The deployment name is required for delete, unlike install.
            deleteCommand.Add(new Option<string>("--dname", "set deployment name for delete section")
                {Name = "deploymentname", IsRequired = true});
            deleteCommand.Add(new Option<string>("--namespace", "set kubernetes namespace for delete section")
                {Name = "namespacename"});
            // Arity 0..1 makes the package name optional to the parser, so an absent name arrives
            // as null and leads to the usage branch in the handler.
            deleteCommand.Add(new Argument<string>("packagename")
                {Name = "packagename", Description = "packagename for downloading", Arity = new ArgumentArity(0, 1)});
            // Parameters are bound by option Name, so the lambda parameter names must stay equal
            // to the Name values set above.
            deleteCommand.Handler = CommandHandler.Create<string, string[], string, string, string, string>(
                (packagename, fileNames, localPackage, hub, deploymentname, namespacename) =>
                {
                    // Validation failures below are thrown as AppException with code 1000, and
                    // they all end in the catch, which logs only the message.
                    try
                    {
                        // Without a package argument or -p, prints a hand-written usage text and
                        // returns instead of failing.
                        if (packagename == null && localPackage == null)
                        {
                            // Only the first line is red; the colour is then set to white, not
                            // restored to whatever colour the console had before.
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("Required argument missing for command: delete");
                            Console.ForegroundColor = ConsoleColor.White;
                            Console.WriteLine("");
                            Console.WriteLine("delete:");
                            Console.WriteLine("  delete a .sina file from a public or private repository");
                            Console.WriteLine("");
                            Console.WriteLine("Usage:");
                            Console.WriteLine("  sina delete [options] [<package>]");
                            Console.WriteLine("");
                            Console.WriteLine("Arguments:");
                            Console.WriteLine("  <package>");
                            Console.WriteLine("");
                            Console.WriteLine("Options:");
                            Console.WriteLine("  f, -f <f>                           YAML File");
                            Console.WriteLine("  local-package, -p <p>               If a local .sina file is already present, delete it directly");
                            Console.WriteLine("  pub, --public                    Deletes a sina package from the public repository");
                            Console.WriteLine("  deploymentname, --dname             Set deployment name from installation");
                            Console.WriteLine("  namespacename, --namespace          Set kubernetes namespace from installation");
                            Console.WriteLine("  -?, -h, --help                      Show help and usage information");
                            Console.WriteLine("");
                            // Returns without creating the library, so nothing is deleted and no
                            // error is logged.
                            return;
                        }

                        // Each named YAML file must exist, otherwise the command stops with error
                        // 1000 before anything is deleted.
                        List<FileStream> yamlfiles = new List<FileStream>();
                        if (fileNames != null && fileNames.Length > 0)
                        {
                            foreach (string file in fileNames)
                            {
                                if (File.Exists(file))
                                {
                                    yamlfiles.Add(File.OpenRead(file));
                                }
                                else
                                {
                                    throw new AppException(1000, $"{file} not found");
                                }
                            }
                        }

                        string packageValue = string.Empty;
                        bool isLocalPackageVal = false;
                        // A local package (-p) takes priority over a package name; with a name,
                        // --hub must also be given.
                        if (localPackage != null)
                        {
                            // Example: "sina delete -p app.sina --dname web" gives packageValue
                            // "app.sina" and isLocalPackageVal true, and hub is passed on as null.
                            packageValue = localPackage;
                            isLocalPackageVal = true;
                        }
                        else if (packagename != null)
                        {
                            // Values made only of whitespace count as missing, so a hub of " " is
                            // rejected like an absent one.
                            if (string.IsNullOrWhiteSpace(hub))
                            {
                                throw new AppException(1000, "--hub flag requires parameter");
                            }
                            // Example: "sina delete nginx --hub public --dname web" gives
                            // packageValue "nginx" with isLocalPackageVal false.
                            packageValue = packagename;
                        }
                        else
                        {
                            throw new AppException(1000, "Neither local package or package name was specificed");
                        }

                        // A new library object is built from the stored config on every run of the
                        // command.
                        SinaLib sinaLib = Application.CreateSinaLib(_config);
                        // The original fileNames array is passed on, not the opened streams
                        // collected above.
                        ITree res = sinaLib.Delete(packageValue, string.Empty, fileNames, isLocalPackageVal, hub, deploymentname, namespacename);
                        // The library reports its outcome in the "delete" element of the result
                        // tree; the cast expects a string there.
                        Log.Info("sina", (string) res.GetElement("delete"));
                    }
                    catch (Exception ex)
                    {
                        // The stack trace and the AppException code are not shown, only the
                        // message.
                        Log.Error("sina", ex.Message);
                    }
                });

            return deleteCommand;
        }
    }
}
