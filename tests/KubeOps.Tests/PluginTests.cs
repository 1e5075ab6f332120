/*
 * Runs PluginHost.dll through Sandbox.Host, passing a task name, a task YAML file and, for login,
 * a values file. Each test then checks the exit code, the output and what sina list shows
 * afterwards. Install, update and delete tasks name their package in one of two ways: by file path
 * with local: true, or by hub name with userHub. The login task takes dotted keys into the values
 * file for the user and password.
 */
using System.IO;
using Xunit;

namespace KubeOps.Tests
{
    /// <summary>
    /// The plug-in's tasks, run through the example host as the task runner runs them.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// A package built in a folder of its own and the task file of a local task on it.
        /// </summary>
        private static string LocalTask(Sandbox sandbox, string deploymentName)
        {
            // BuildPackage leaves package.sina in the working folder, and the task below points at
            // a copy of it elsewhere.
            sandbox.BuildPackage();
            string packageFolder = Path.Combine(sandbox.Folder, "package");
            Directory.CreateDirectory(packageFolder);
            File.Copy(Path.Combine(sandbox.Work, "package.sina"), Path.Combine(packageFolder, "package.sina"));
            // Removing the built file from the working folder means an install can only succeed
            // through the absolute sourcePath. The test of relative paths below covers the
            // working-folder case.
            File.Delete(Path.Combine(sandbox.Work, "package.sina"));
            // sourceRegistry is quoted so it reads as empty text. The returned relative name
            // resolves against the working folder, because Run starts each process there.
            sandbox.Write("task.yaml", "sourcePath: " + Path.Combine(packageFolder, "package.sina") +
                                       "\nsourceRegistry: \"\"\nlocal: true\ndeploymentName: " + deploymentName + "\n");
            return "task.yaml";
        }

        [Fact]
        public void Install_task_installs_a_local_package()
        {
            using var sandbox = new Sandbox();
            (int code, string output) = sandbox.Host("install", LocalTask(sandbox, "web"));
            Assert.Equal(0, code);
            Assert.Contains("installation: task 1 apply", output);
            // A package installed from a file is listed under the user local, here
            // local/example:0.1.0.
            Assert.Contains("| web        | local/example:0.1.0 |", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Update_task_runs_the_update_section()
        {
            using var sandbox = new Sandbox();
            string task = LocalTask(sandbox, "web");
            // Install runs first so that update meets an existing deployment named web.
            sandbox.Host("install", task);
            (int code, string output) = sandbox.Host("update", task);
            Assert.Equal(0, code);
            Assert.Contains("update: task 1 apply", output);
        }

        [Fact]
        public void Delete_task_runs_the_delete_section_and_forgets_the_deployment()
        {
            using var sandbox = new Sandbox();
            string task = LocalTask(sandbox, "web");
            sandbox.Host("install", task);
            (int code, string output) = sandbox.Host("delete", task);
            Assert.Equal(0, code);
            Assert.Contains("delete: task 1 delete", output);
            // Delete also drops web from sina list.
            Assert.DoesNotContain("web", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Local_tasks_take_a_package_that_lies_in_the_working_folder()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            // Here sourcePath is relative and is found in the working folder, so all three tasks
            // share one task file.
            sandbox.Write("task.yaml", "sourcePath: package.sina\nsourceRegistry: \"\"\nlocal: true\ndeploymentName: web\n");
            Assert.Contains("installation: task 1 apply", sandbox.Host("install", "task.yaml").Output);
            Assert.Contains("update: task 1 apply", sandbox.Host("update", "task.yaml").Output);
            Assert.Contains("delete: task 1 delete", sandbox.Host("delete", "task.yaml").Output);
        }

        [Fact]
        public void Install_task_pulls_a_hub_package()
        {
            using var sandbox = new Sandbox();
            sandbox.BuildPackage();
            sandbox.Sina("login", "-u", "demo", "-p", "demo-password");
            sandbox.Sina("push", "--hub", "public");
            // This sourcePath is a hub name, and userHub chooses the public hub it is pulled from.
            sandbox.Write("task.yaml", "sourcePath: demo/example:0.1.0\nsourceRegistry: \"\"\nuserHub: public\ndeploymentName: web\n");
            Assert.Equal(0, sandbox.Host("install", "task.yaml").Code);
            Assert.Contains("| web        | demo/example:0.1.0 |", sandbox.Sina("list").Output);
        }

        [Fact]
        public void Login_task_reads_the_user_from_the_values()
        {
            using var sandbox = new Sandbox();
            // userVar and passwordVar are dotted keys. The values file named as the third argument
            // is read under "values", so values.user gives its user entry.
            sandbox.Write("task.yaml", "userVar: values.user\npasswordVar: values.password\n");
            sandbox.Write("wrong.yaml", "user: demo\npassword: wrong\n");
            Assert.Contains("Login failed.", sandbox.Host("login", "task.yaml", "wrong.yaml").Output);
            sandbox.Write("values.yaml", "user: demo\npassword: demo-password\n");
            Assert.Equal(0, sandbox.Host("login", "task.yaml", "values.yaml").Code);
            // A successful login task writes the same authentication.yaml that sina login writes.
            Assert.True(File.Exists(Path.Combine(sandbox.Root, "sina", "authentication.yaml")));
        }

        [Fact]
        public void Tasks_without_a_source_or_of_unknown_name_fail()
        {
            using var sandbox = new Sandbox();
            // With no sourcePath, install exits with 1 and writes an [Error] line, and update
            // reports an empty package name.
            sandbox.Write("task.yaml", "sourceRegistry: \"\"\ndeploymentName: web\n");
            (int code, string output) = sandbox.Host("install", "task.yaml");
            Assert.Equal(1, code);
            Assert.Contains("[Error]", output);
            Assert.Contains("Package '' does not exists.", sandbox.Host("update", "task.yaml").Output);
            (code, output) = sandbox.Host("restart", "task.yaml");
            Assert.Equal(1, code);
            Assert.Contains("Task restart is not supported.", output);
        }
    }
}
