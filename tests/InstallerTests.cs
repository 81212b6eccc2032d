using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Threading;

using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallMakesTheScreenSaverAndUninstallRemovesIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Saver" + Path.GetRandomFileName());
            string saver = Path.Combine(folder, "PellelinWpf.scr"), log = Path.Combine(folder, "rundll32.log");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "PellelinWpf.exe"), new byte[] { 1, 2, 3 });
            Environment.SetEnvironmentVariable("RUNDLL32_LOG", log);

            Assert.Equal(0, InstallUtil.Program.Main(new[] { "target=" + folder }));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(saver));
            for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith("\n")); i++)
                Thread.Sleep(100);
            Assert.Equal(saver + "\n", File.ReadAllText(log));

            Assert.Equal(0, InstallUtil.Program.Main(new[] { "/u", "target=" + folder }));
            Assert.False(File.Exists(saver));
        }

        [Fact]
        public void CommitWithoutTargetThrowsInstallException()
        {
            var installer = new InstallerHelper.InstallerHelper();
            installer.Context = new InstallContext(null, new string[0]);

            Assert.Throws<InstallException>(() => installer.Commit(new Hashtable()));
        }
    }
}
