/*
 * Runs the sina command line's hub commands (login, logout, push, search, pull and install) as
 * separate processes through Sandbox. Each test gets its own temporary root, working folder and
 * copied hub. The helpers keep the order these commands need: build a package, log in as demo,
 * then push, because a push without a login exits with code 1. Container tests change the PATH the
 * process gets, so podman is missing, is the repository's stub in stubs/bin, or is a script that
 * fails. Checks read the command's output text and the files left in the hub folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace KubeOps.Tests
{
    /// <summary>
    /// The sina commands that talk to the hub, a copy of stubs/hub.
    /// </summary>
    public class HubTests
    {
        /// <summary>
        /// Every test using this starts with demo/example:0.1.0 in the public hub. BuildPackage
        /// runs sina create only when package.yaml is missing, then sets the version to 0.1.0. The
        /// caller owns the returned sandbox and disposes it.
        /// </summary>
        private static Sandbox PushedPackage()
        {
            var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("login", "-u", "demo", "-p", "demo-password");
            Assert.Contains("Push successful", sandbox.Sina("push", "--hub", "public").Output);
            return sandbox;
        }

        /// <summary>
        /// This is the folder of the executable running the tests. The PATH values built below hold
        /// only this folder plus, at most, one podman folder, so podman is found only where a
        /// folder is added for it.
        /// </summary>
        private static readonly string DotnetFolder = Path.GetDirectoryName(Environment.ProcessPath);

        /// <summary>
        /// A built package with one container, and a login.
        /// </summary>
        private static Sandbox ContainerPackage()
        {
            var sandbox = new Sandbox();
            sandbox.Sina("create");
            // The Replace works only while sina create writes the template line exactly like this;
            // otherwise nothing changes and the package has no container. The tag is quoted so
            // YAML reads "1.25" as text, not a number.
            sandbox.Write("package.yaml", File.ReadAllText(Path.Combine(sandbox.Work, "package.yaml"))
                .Replace("    template: template.yaml\n", "    template: template.yaml\n  containers:\n    nginx:\n      image: nginx\n      tag: \"1.25\"\n"));
            sandbox.BuildPackage();
            sandbox.Sina("login", "-u", "demo", "-p", "demo-password");
            return sandbox;
        }

        [Fact]
        public void Login_stores_the_login_and_logout_removes_it()
        {
            using var sandbox = new Sandbox();
            string authentication = Path.Combine(sandbox.Root, "sina", "authentication.yaml");
            // A failed login must leave no authentication file behind, so the later File.Exists
            // check proves that the second login wrote it.
            Assert.Contains("Incorrect username or password.", sandbox.Sina("login", "-u", "demo", "-p", "wrong").Output);
            Assert.False(File.Exists(authentication));
            Assert.Contains("Login succeeded.", sandbox.Sina("login", "-u", "demo", "-p", "demo-password").Output);
            Assert.True(File.Exists(authentication));
            Assert.Contains("Logout succeeded.", sandbox.Sina("logout").Output);
            Assert.False(File.Exists(authentication));
            // Logging out a second time finds no file and reports that no user is logged in.
            Assert.Contains("You are not logged in.", sandbox.Sina("logout").Output);
        }

        [Fact]
        public void Push_stores_the_package_under_the_user_and_needs_a_login()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            // BuildPackage left package.sina in the working folder, and pushing it before any
            // login exits with code 1.
            Assert.Equal(1, sandbox.Sina("push", "--hub", "public").Code);
            sandbox.Sina("login", "-u", "demo", "-p", "demo-password");
            sandbox.Sina("push", "--hub", "public");
            // The hub stores the package as name_version.sina under the hub name and then the
            // user, here public/demo/example_0.1.0.sina.
            Assert.True(File.Exists(Path.Combine(sandbox.Hub, "public", "demo", "example_0.1.0.sina")));
        }

        [Fact]
        public void Push_of_containers_needs_podman()
        {
            using Sandbox sandbox = ContainerPackage();
            // With only the dotnet folder on PATH, no podman can be found.
            Assert.Contains("Podman installation required.", sandbox.Run("sina.dll", DotnetFolder, "push", "--hub", "public").Output);
            string stubs = Path.Combine(Sandbox.RepositoryFolder, "stubs", "bin");
            // The ':' separator makes this PATH Unix-style. stubs/bin comes first so its podman is
            // the one run.
            string output = sandbox.Run("sina.dll", stubs + ":" + DotnetFolder, "push", "--hub", "public").Output;
            // Traced: image nginx with tag 1.25 becomes docker.io/library/nginx:1.25, and it is
            // retagged under localhost:5000 followed by hub public, user demo and the full image
            // name.
            Assert.Contains("outputTag: podman tag docker.io/library/nginx:1.25 localhost:5000/public/demo/docker.io/library/nginx:1.25", output);
            Assert.Contains("Push successful", output);
        }

        [Fact]
        public void Push_of_a_v3_package_without_containers_stores_it()
        {
            using var sandbox = new Sandbox();
            // A hand-written v3 package holding only package.yaml and no containers. Sina is run
            // with no PATH override, and the push still succeeds.
            Sandbox.Pack(Path.Combine(sandbox.Work, "package.sina"), ("package.yaml",
                "apiversion: mivavia/kubeops/sina/package/v3\nname: old\nversion: 0.1.0\nincludes:\n  files:\n    package: package.yaml\n"));
            sandbox.Sina("login", "-u", "demo", "-p", "demo-password");
            Assert.Contains("Push successful", sandbox.Sina("push", "--hub", "public").Output);
            Assert.True(File.Exists(Path.Combine(sandbox.Hub, "public", "demo", "old_0.1.0.sina")));
        }

        [Fact]
        [System.Runtime.Versioning.SupportedOSPlatform("linux")]
        public void Install_of_a_hub_package_stops_when_podman_fails()
        {
            using Sandbox sandbox = ContainerPackage();
            // Pushing with the stub podman puts demo/example:0.1.0 in the hub. apiversion.Last()
            // is the final character, '3' or '2', giving packages v3 and v2 in files v3_0.1.0.sina
            // and v2_0.1.0.sina.
            sandbox.Run("sina.dll", Path.Combine(Sandbox.RepositoryFolder, "stubs", "bin") + ":" + DotnetFolder, "push", "--hub", "public");
            foreach (string apiversion in new[] { "mivavia/kubeops/sina/package/v3", "mivavia/sina/package/v2" })
            {
                Sandbox.Pack(Path.Combine(sandbox.Hub, "public", "demo", "v" + apiversion.Last() + "_0.1.0.sina"), ("package.yaml",
                    "apiversion: " + apiversion + "\nname: v" + apiversion.Last() + "\nversion: 0.1.0\nincludes:\n  files:\n    package: package.yaml\n" +
                    "  containers:\n    nginx:\n      image: nginx\n      tag: \"1.25\"\n"));
            }
            string failingBin = Path.Combine(sandbox.Folder, "bin");
            Directory.CreateDirectory(failingBin);
            // The script exits 0 for --version, so podman looks installed. Every other call prints
            // the error to stderr and exits 125.
            File.WriteAllText(Path.Combine(failingBin, "podman"), "#!/bin/sh\n[ \"$1\" = --version ] && exit 0\necho \"registry not reachable\" >&2\nexit 125\n");
            // Only the owner may read, write and run the script. This call is why the method is
            // marked for Linux.
            File.SetUnixFileMode(Path.Combine(failingBin, "podman"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // All three packages, the pushed one and both hand-written ones, must show podman's
            // error and must not report success.
            foreach (string package in new[] { "demo/example:0.1.0", "demo/v3:0.1.0", "demo/v2:0.1.0" })
            {
                string output = sandbox.Run("sina.dll", failingBin + ":" + DotnetFolder, "install", package, "--hub", "public", "--dname", "web").Output;
                Assert.Contains("registry not reachable", output);
                Assert.DoesNotContain("Installation successful", output);
            }
            // After every failed install, sina list still shows no deployment named web.
            Assert.DoesNotContain("web", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Search_lists_the_packages_whose_name_holds_the_filter()
        {
            using Sandbox sandbox = PushedPackage();
            // "exam" is part of the name example, so its row appears. "nginx" matches no package
            // name.
            Assert.Contains("| demo  | example | 0.1.0   | demo/example:0.1.0 |", sandbox.Sina("search", "exam", "--hub", "public").Output);
            Assert.DoesNotContain("demo/example", sandbox.Sina("search", "nginx", "--hub", "public").Output);
        }

        [Fact]
        public void Pull_brings_a_package_back_and_names_what_fails()
        {
            using Sandbox sandbox = PushedPackage();
            // Deleting the built file first means the file checked next can only have come from
            // the pull, which names it example_0.1.0.sina.
            File.Delete(Path.Combine(sandbox.Work, "package.sina"));
            Assert.Contains("Pulled Package demo/example:0.1.0 succesful", sandbox.Sina("pull", "demo/example:0.1.0", "--hub", "public").Output);
            Assert.True(File.Exists(Path.Combine(sandbox.Work, "example_0.1.0.sina")));
            Assert.Contains("Package demo/nothing:0.1.0 does not exist", sandbox.Sina("pull", "demo/nothing:0.1.0", "--hub", "public").Output);
            // A name without a user and a version is reported as invalid.
            Assert.Contains("Package 'example' is invalid.", sandbox.Sina("pull", "example", "--hub", "public").Output);
            sandbox.Sina("logout");
            // After logout, pulling from the team hub is refused.
            Assert.Contains("Unauthorized, please login first.", sandbox.Sina("pull", "demo/example:0.1.0", "--hub", "team").Output);
        }

        [Fact]
        public void Install_of_a_hub_package_pulls_and_installs_it()
        {
            using Sandbox sandbox = PushedPackage();
            string output = sandbox.Sina("install", "demo/example:0.1.0", "--hub", "public", "--dname", "web").Output;
            // With --hub, install pulls the package and runs its installation section; the
            // deployment is then listed under its hub name.
            Assert.Contains("installation: task 1 apply", output);
            Assert.Contains("| web        | demo/example:0.1.0 |", sandbox.Sina("list").Output);
            // Install without the flag reports the missing --hub parameter.
            Assert.Contains("--hub flag requires parameter", sandbox.Sina("install", "demo/example:0.1.0").Output);
        }
    }
}
