/*
 * Two xUnit tests. The first edits the config.yaml that a Sandbox places under its root to raise
 * the log level and checks the debug line that sina prints. It then deletes that file so that
 * install falls back to a built-in hub that cannot be reached. The second feeds
 * FileValidator.Validate streams built in memory: a YAML mapping is accepted, while a list or an
 * empty stream throws AppException.
 */
using System.IO;
using System.Text;
using KubeOps.SinaLib;
using KubeOps.SinaLib.FileHandling;
using Xunit;

namespace KubeOps.Tests
{
    /// <summary>
    /// The settings sina starts with, and the YAML rules that its stored files rest on.
    /// </summary>
    public class SettingsAndYamlTests
    {
        [Fact]
        public void Config_yaml_sets_the_log_level_and_its_absence_the_defaults()
        {
            using var sandbox = new Sandbox();
            string configPath = Path.Combine(sandbox.Root, "sina", "config.yaml");
            // The Replace only changes the file if it holds the exact text "logging: info";
            // otherwise the file is rewritten unchanged and the next assertion fails.
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("logging: info", "logging: debug1"));
            Assert.Contains("[Debug1] sina: config SpecHub: file://" + sandbox.Hub, sandbox.Sina("version").Output);
            File.Delete(configPath);
            sandbox.BuildPackage();
            Assert.Contains("Hub https://hub.dispatch.example/v4/dispatcher/ cannot be reached",
                sandbox.Sina("install", "-p", "package.sina").Output);
        }

        [Fact]
        public void Validate_refuses_a_stream_without_a_yaml_mapping()
        {
            Assert.Equal("web", FileValidator.Validate(new MemoryStream(Encoding.UTF8.GetBytes("name: web\n"))).GetElement("name"));
            Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream(Encoding.UTF8.GetBytes("- just a list\n"))));
            // An empty stream is refused too, not read as an empty mapping.
            Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream()));
        }
    }
}
