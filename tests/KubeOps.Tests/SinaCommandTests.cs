/*
 * Each test creates a fresh Sandbox and drives the sina command line through Sandbox.Sina, which
 * returns an exit code and the captured output. The tests assert on that text and on files in the
 * sandbox's Work folder. Most tests first call BuildPackage or run create, because install,
 * update, delete, lint and build need package sources or a built package.sina. Deployments
 * recorded by install persist within one sandbox, so later list, update, delete and remove calls
 * see them. Sandbox.ReadFromPackage reads one named entry back out of a built .sina file.
 */
using System.IO;
using Xunit;

namespace KubeOps.Tests
{
    /// <summary>
    /// The sina commands on local packages, run as a user runs them.
    /// </summary>
    public class SinaCommandTests
    {
        [Fact]
        public void Create_writes_a_package_that_builds()
        {
            using var sandbox = new Sandbox();
            // The create output names template.yaml; BuildPackage then turns the generated sources
            // into package.sina.
            Assert.Contains("template.yaml", sandbox.Sina("create").Output);
            Assert.True(File.Exists(Path.Combine(sandbox.Work, "template.yaml")));
            sandbox.BuildPackage();
            Assert.True(File.Exists(Path.Combine(sandbox.Work, "package.sina")));
        }

        [Fact]
        public void Lint_fails_a_task_that_is_no_map()
        {
            using var sandbox = new Sandbox();
            sandbox.Sina("create");
            Assert.Contains("Validation successful.", sandbox.Sina("lint").Output);
            // The search text must match the generated indentation exactly. Replacing the two-line
            // task map with the bare item "- delete" breaks only the delete stage, so lint must
            // fail that stage alone while installation still passes.
            sandbox.Write("package.yaml", File.ReadAllText(Path.Combine(sandbox.Work, "package.yaml")).Replace("- task: delete\n      file: template", "- delete"));
            string output = sandbox.Sina("lint").Output;
            Assert.Contains("Validation of delete failed.", output);
            Assert.DoesNotContain("Validation of installation failed.", output);
        }

        [Fact]
        public void Install_runs_the_installation_and_lists_the_deployment()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            // The line "task 1 apply in namespace shop" shows that the --namespace value reached
            // the first installation task.
            string output = sandbox.Sina("install", "-p", "package.sina", "--dname", "web", "--namespace", "shop").Output;
            Assert.Contains("installation: task 1 apply in namespace shop", output);
            Assert.Contains("Installation successful", output);
            // list prints a table row with a padded name column followed by the package reference
            // and version.
            Assert.Contains("| web        | local/example:0.1.0 |", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Install_refuses_a_deployment_name_that_is_taken()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("install", "-p", "package.sina", "--dname", "web");
            sandbox.Sina("install", "-p", "package.sina", "--dname", "shop");
            // The second install of shop succeeded, so this third one with the same name is the
            // one refused.
            Assert.Contains("Deployment name shop already exists.", sandbox.Sina("install", "-p", "package.sina", "--dname", "shop").Output);
        }

        [Fact]
        public void Install_reports_a_file_that_is_no_package()
        {
            using var sandbox = new Sandbox();
            sandbox.Write("broken.sina", "no archive");
            Assert.Contains("Package is not a valid sina package.", sandbox.Sina("install", "-p", "broken.sina").Output);
            // A path that does not exist gets a different message from a file that exists but is
            // not a valid archive.
            Assert.Contains("does not exist", sandbox.Sina("install", "-p", "missing.sina").Output);
        }

        [Fact]
        public void Update_runs_the_update_tasks_and_records_the_new_version()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("install", "-p", "package.sina", "--dname", "web");
            // Rebuilding at 0.2.0 overwrites package.sina at the same path. Update takes the new
            // version, and with no --namespace the tasks run in default.
            sandbox.BuildPackage("0.2.0");
            string output = sandbox.Sina("update", "-p", "package.sina", "--dname", "web").Output;
            Assert.Contains("update: task 1 apply in namespace default", output);
            Assert.Contains("Update successful", output);
            Assert.Contains("local/example:0.2.0", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Update_refuses_a_deployment_that_was_never_installed()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("install", "-p", "package.sina", "--dname", "web");
            // "we" is a prefix of "web", so the lookup has to match the whole key, and the failed
            // update must leave no "we" row in the list.
            Assert.Contains("Deployment Key \"we\" in deployment.yaml not found.", sandbox.Sina("update", "-p", "package.sina", "--dname", "we").Output);
            Assert.DoesNotContain("| we ", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Update_without_a_deployment_name_is_refused()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            (int code, string output) = sandbox.Sina("update", "-p", "package.sina");
            // The required --dname is enforced by the argument parser, which gives a nonzero exit
            // code.
            Assert.NotEqual(0, code);
            Assert.Contains("Option '--dname' is required.", output);
        }

        [Fact]
        public void Delete_runs_the_delete_tasks_and_forgets_the_deployment()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("install", "-p", "package.sina", "--dname", "web");
            string output = sandbox.Sina("delete", "-p", "package.sina", "--dname", "web").Output;
            Assert.Contains("delete: task 1 delete in namespace default", output);
            // Once delete runs, the record is gone, so a second delete of the same name fails the
            // deployment lookup.
            Assert.DoesNotContain("web", sandbox.Sina("list").Output);
            Assert.Contains("Deployment Key \"web\" in deployment.yaml not found.",
                sandbox.Sina("delete", "-p", "package.sina", "--dname", "web").Output);
        }

        [Fact]
        public void Remove_takes_a_deployment_off_the_list_and_refuses_an_unknown_one()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("install", "-p", "package.sina", "--dname", "web");
            sandbox.Sina("install", "-p", "package.sina", "--dname", "shop");
            // remove takes only the deployment name and no package, and it drops just that record,
            // leaving web listed.
            Assert.Contains("Deployment shop removed.", sandbox.Sina("remove", "shop").Output);
            string list = sandbox.Sina("list").Output;
            Assert.DoesNotContain("shop", list);
            Assert.Contains("web", list);
            (int code, string output) = sandbox.Sina("remove", "shop");
            // An unknown name makes remove exit with code 1.
            Assert.Equal(1, code);
            Assert.Contains("Deployment shop does not exist.", output);
        }

        [Fact]
        public void Build_reports_a_logo_that_is_no_png_and_a_missing_file()
        {
            using var sandbox = new Sandbox();
            sandbox.Sina("create");
            string package = File.ReadAllText(Path.Combine(sandbox.Work, "package.yaml"));
            sandbox.Write("logo.png", "not a picture");
            // The logo line is appended to the end of package.yaml; the file's content is plain
            // text, so build rejects it as a PNG.
            sandbox.Write("package.yaml", package + "logo: logo.png\n");
            Assert.Contains("Package contains a logo wich isn't a valid PNG file.", sandbox.Sina("build").Output);
            // This starts again from the original text without the logo line, so only the missing
            // template file is reported.
            sandbox.Write("package.yaml", package.Replace("template: template.yaml", "template: missing.yaml"));
            Assert.Contains("File missing.yaml not found.", sandbox.Sina("build").Output);
        }

        [Fact]
        public void Build_packs_every_container_files_in_subfolders_and_docs_also_listed_as_file_without_a_delete_stage()
        {
            using var sandbox = new Sandbox();
            sandbox.Sina("create");
            Directory.CreateDirectory(Path.Combine(sandbox.Work, "templates"));
            File.Move(Path.Combine(sandbox.Work, "template.yaml"), Path.Combine(sandbox.Work, "templates", "template.yaml"));
            sandbox.Write("docs.md", "# example");
            // This rewrite prepends a docs entry and moves the template into templates/. It adds
            // deleteNotes pointing at the same docs.md plus two containers, and it strips the
            // whole delete stage.
            sandbox.Write("package.yaml", "docs: docs.md\n" + File.ReadAllText(Path.Combine(sandbox.Work, "package.yaml")).Replace(
                "    template: template.yaml\n",
                "    template: templates/template.yaml\n    deleteNotes: docs.md\n  containers:\n    web:\n      image: nginx\n    cache:\n      image: redis\n")
                .Replace("delete:\n  tasks:\n    - task: delete\n      file: template\n", ""));
            sandbox.BuildPackage();
            string package = Path.Combine(sandbox.Work, "package.sina");
            // The bare image name redis comes back expanded to a full docker.io library reference
            // in the packed package.yaml.
            Assert.Contains("image: docker.io/library/redis", Sandbox.ReadFromPackage(package, "package.yaml"));
            Assert.Contains("greeting: hello", Sandbox.ReadFromPackage(package, "templates/template.yaml"));
            Assert.Equal("# example", Sandbox.ReadFromPackage(package, "docs.md"));
            // No deployment named web was installed here, yet the output reports the missing
            // delete section.
            Assert.Contains("There is no delete-section for this package.", sandbox.Sina("delete", "-p", "package.sina", "--dname", "web").Output);
        }

        [Fact]
        public void Version_prints_version_licence_and_company()
        {
            using var sandbox = new Sandbox();
            string output = sandbox.Sina("version").Output;
            // Only substrings are checked, so extra lines in the version output don't break the
            // test.
            Assert.Contains("Version: 2.6.6", output);
            Assert.Contains("Creative Commons", output);
            Assert.Contains("Example Company", output);
        }
    }
}
