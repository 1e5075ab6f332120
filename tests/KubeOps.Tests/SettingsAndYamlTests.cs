using System.IO;
using System.Text;
using KubeOps.SinaLib;
using KubeOps.SinaLib.FileHandling;
using Mivavia.Fio;
using Xunit;
using File = System.IO.File;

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
            File.WriteAllText(configPath, File.ReadAllText(configPath).Replace("logging: info", "logging: debug1"));
            Assert.Contains("[Debug1] sina: config SpecHub: file://" + sandbox.Hub, sandbox.Sina("version").Output);
            File.Delete(configPath);
            sandbox.BuildPackage();
            Assert.Contains("Hub https://hub.dispatch.example/v4/dispatcher/ cannot be reached",
                sandbox.Sina("install", "-p", "package.sina").Output);
        }

        [Fact]
        public void Written_yaml_reads_back_the_same()
        {
            IFile file = new Mivavia.Fio.File();
            file.Reader.Read(new MemoryStream(Encoding.UTF8.GetBytes(
                "version: 1.0\nflag: true\ntext: \"true\"\ndata: {}\nrun:\n  - task: apply\n  - plain\n")));
            string path = Path.GetTempFileName();
            file.Writer.Write(path);
            file.Reader.Read(path);
            File.Delete(path);

            Assert.Equal("1.0", file.Tree.GetElement("version"));
            Assert.Equal(true, file.Tree.GetElement("flag"));
            Assert.Equal("true", file.Tree.GetElement("text"));
            Assert.Null(file.Tree.GetElement("missing"));
            Assert.Equal(new[] { "version", "flag", "text", "data", "run" }, file.Tree.GetAllKeys());
            Assert.Empty(file.Tree.GetSubTree("data").Map);
            Assert.Equal("plain", file.Tree.GetList("run")[1]);
        }

        [Fact]
        public void A_tree_set_into_another_is_a_copy()
        {
            ITree source = new Tree();
            source.SetElement("includes.files.template", "template.yaml");
            ITree package = new Tree();
            package.SetSubTree("includes", source.GetSubTree("includes"));
            package.SetElement("includes.files.package", "package.yaml");
            Assert.Equal(new[] { "includes.files.template" }, source.GetAllKeys());
            Assert.Equal(new[] { "includes.files.template", "includes.files.package" }, package.GetAllKeys());
        }

        [Fact]
        public void Validate_refuses_a_stream_without_a_yaml_mapping()
        {
            Assert.Equal("web", FileValidator.Validate(new MemoryStream(Encoding.UTF8.GetBytes("name: web\n"))).GetElement("name"));
            Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream(Encoding.UTF8.GetBytes("- just a list\n"))));
            Assert.Throws<AppException>(() => FileValidator.Validate(new MemoryStream()));
        }
    }
}
