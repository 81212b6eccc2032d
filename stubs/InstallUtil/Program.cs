// Stand-in for the Windows installer host that runs InstallerHelper: InstallUtil.exe [/u] target=FOLDER
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var installer = new InstallerHelper.InstallerHelper();
            installer.Context = new InstallContext();
            // Mono's InstallContext would lowercase the values
            foreach (string arg in args.Where(arg => arg.Contains("=")))
                installer.Context.Parameters[arg.Remove(arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            var state = new Hashtable();

            try
            {
                if (args.Contains("/u"))
                {
                    // the .NET Framework's Installer.Uninstall calls this first; Mono's does not
                    typeof(Installer).GetMethod("OnBeforeUninstall", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
                    installer.Uninstall(state);
                }
                else
                {
                    installer.Install(state);
                    installer.Commit(state);
                }
                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
