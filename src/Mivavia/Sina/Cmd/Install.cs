/*
 * Builds the "install" subcommand. It declares the -f, -p, --hub, --dname and --namespace options
 * and an optional package argument. Its handler prints usage text when no package is given and
 * checks that every named YAML file exists. It then chooses a local .sina file or a hub package as
 * the source and calls SinaLib.Install, logging the "install" element of the result. Any exception
 * is logged with its message and swallowed, so failures do not change the exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using KubeOps.SinaLib;
using Mivavia.Fio;
using Mivavia.Logging;
using File = System.IO.File;

namespace Mivavia.Sina.Cmd
{
    /// <summary>
    /// "install" command: installs a package from a local .sina file or from a hub, with optional
    /// YAML value files.
    /// </summary>
    public class Install
    {
        /// <summary>
        /// Public, unlike the private config of delete and login; read when the handler builds the
        /// library.
        /// </summary>
        public Config _config { get; set; }
        public string _kubeopsroot { get; set; }

        public Install(Config config, string kubeopsroot)
        {
            _config = config;
            _kubeopsroot = kubeopsroot;
        }

        /// <summary>
        /// Returns a new command object on each call, with its handler already attached.
        /// </summary>
        public Command Installer()
        {
            // Shared logger instance captured by the handler lambda.
            Manager Log = Manager.Instance;
            Command installCommand =
                new Command("install", "Installs a .sina file and if it is required, download it"
                );
            // With AllowMultipleArgumentsPerToken, "-f a.yaml b.yaml" binds both names into one
            // array.
            installCommand.Add(
                new Option<string[]>("-f", "YAML File")
                {
                    Name = "fileNames", AllowMultipleArgumentsPerToken = true, IsRequired = false
                });
            // -p names a .sina file already on disk; when given, it is used instead of the package
            // argument.
            installCommand.Add(
                new Option<string>("-p", "local package")
                {
                    Name = "localPackage",
                    Description = "if a local .sina file is already present, install it directly",
                    AllowMultipleArgumentsPerToken = false, IsRequired = false
                });
            // Repository name, demanded only when the package is given by name.
            installCommand.Add(new Option<string>("--hub", "installs a sina package from your repository")
                {Name = "hub", AllowMultipleArgumentsPerToken = false});
            // Unlike delete and update, this option is not marked required.
            installCommand.Add(new Option<string>("--dname", "set deployment name for installation")
                {Name = "deploymentname"});
            installCommand.Add(new Option<string>("--namespace", "set kubernetes namespace for installation")
                {Name = "namespacename"});
            // Arity 0..1 lets the parser accept a call without a package; the handler then sees
            // null and prints usage text.
            installCommand.Add(new Argument<string>("packagename")
                {Name = "packagename", Description = "packagename for downloading", Arity = new ArgumentArity(0, 1)});
            // Parameters are bound by option Name, so the lambda parameter names must stay equal
            // to the Name values set above.
            installCommand.Handler = CommandHandler.Create<string, string[], string, string, string, string>(
                (packagename, fileNames, localPackage, hub, deploymentname, namespacename) =>
                {
                    // Validation errors below are thrown as AppException with code 1000 and are
                    // caught at the end of the handler.
                    try
                    {
                        // Without a package argument or -p, prints a hand-written usage text and
                        // returns instead of failing.
                        if (packagename == null && localPackage == null)
                        {
                            // Only the first line is red; afterwards the colour is set to white
                            // rather than restored.
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine("Required argument missing for command: install");
                            Console.ForegroundColor = ConsoleColor.White;
                            Console.WriteLine("");
                            Console.WriteLine("install:");
                            Console.WriteLine("  install a .sina file and if it is required, download it");
                            Console.WriteLine("");
                            Console.WriteLine("Usage:");
                            Console.WriteLine("  sina install [options] [<package>]");
                            Console.WriteLine("");
                            Console.WriteLine("Arguments:");
                            Console.WriteLine("  <package>");
                            Console.WriteLine("");
                            Console.WriteLine("Options:");
                            Console.WriteLine("  file, -f <f>                      YAML File");
                            Console.WriteLine("  local-package , -p <p>         if a local .sina file is already present, install it directly");
                            Console.WriteLine("  pub, --public               Installs a sina package from the public repository");
                            Console.WriteLine("  deploymentname, --dname        Set deployment name for installation");
                            Console.WriteLine("  namespacename, --namespace     Set kubernetes namespace for installation");
                            Console.WriteLine("  -?, -h, --help                 Show help and usage information");
                            Console.WriteLine("");
                            // Returns before any library call, so nothing is installed.
                            return;
                        }

                        // A missing YAML file is logged and the command returns with exit code 0,
                        // so the check just after can no longer fail for missing files.
                        if (fileNames != null)
                        {
                            // Stops at the first missing file and logs its name; for example, with
                            // "-f a.yaml b.yaml" and no b.yaml on disk, a.yaml passes and b.yaml
                            // is reported.
                            foreach (string fileyaml in fileNames)
                            {
                                if (!File.Exists(fileyaml))
                                {
                                    Log.Error("sina", $"yaml file {fileyaml} doesnt exist");
                                    return;
                                }
                            }
                        }

                        if (fileNames != null && fileNames.Length > 0)
                        {
                            foreach (string file in fileNames)
                            {
                                if (File.Exists(file))
                                {
                                    continue;
                                }
                                else
                                {
                                    throw new AppException(1000, $"{fileNames} not found");
                                }
                            }
                        }

                        // Assigned on every branch that does not throw, so the compiler accepts it
                        // without an initial value.
                        string packageValue;
                        bool isLocalPackageVal = false;
                        // A local package (-p) takes priority over a package name; with a name,
                        // --hub must also be given.
                        if (localPackage != null)
                        {
                            // Example: "sina install -p app.sina" gives packageValue "app.sina"
                            // and isLocalPackageVal true, with hub null.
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

                            // Example: "sina install nginx --hub public" gives packageValue
                            // "nginx" with isLocalPackageVal false.
                            packageValue = packagename;
                        }
                        else
                        {
                            throw new AppException(1000, "Neither local package or package name was specified.");
                        }

                        // Deployment name and namespace may be null here; install does not require
                        // them.
                        SinaLib sinaLib = Application.CreateSinaLib(_config);
                        // fileNames goes on as the raw array of names; this command opens no
                        // streams itself.
                        ITree res = sinaLib.Install(packageValue, string.Empty, fileNames, isLocalPackageVal, hub,
                            deploymentname, namespacename);
                        // The outcome text comes from the "install" element of the result tree and
                        // is expected to be a string.
                        Log.Info("sina", (string) res.GetElement("install"));
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged; the handler then returns normally.
                        Log.Error("sina", ex.Message);
                    }
                });

            return installCommand;
        }
    }
}
