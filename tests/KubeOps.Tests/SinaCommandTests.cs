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
            Assert.Contains("template.yaml", sandbox.Sina("create").Output);
            Assert.True(File.Exists(Path.Combine(sandbox.Work, "template.yaml")));
            sandbox.BuildPackage();
            Assert.True(File.Exists(Path.Combine(sandbox.Work, "package.sina")));
        }
    }
}
