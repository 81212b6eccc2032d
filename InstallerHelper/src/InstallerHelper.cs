/*
 * Turns the installed PellelinWpf executable into a registered screen saver as a setup custom
 * action. After the install commits, it copies the executable to a .scr file in the "target"
 * folder and passes that file's 8.3 path to rundll32 to install it as the screen saver. Before
 * uninstall it deletes that .scr. Both steps build their paths from the installer context's
 * "target" parameter.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Runtime.InteropServices;

namespace InstallerHelper
{
    /// <summary>
    /// RunInstaller(true) lets installer tooling find and run this class as a custom action.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerHelper : Installer
    {
        private IContainer components = null;

        /// <summary>
        /// Writes the 8.3 form of an existing path into the buffer, up to cchBuffer characters.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathName")]
        static extern uint GetShortPathName(
            string lpszLongPath,
            [Out] System.Text.StringBuilder lpszShortPath,
            uint cchBuffer);

        public InstallerHelper()
        {
            InitializeComponent();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

            try
            {
                string saverPathWithExe = System.IO.Path.Combine(Context.Parameters["target"], "PellelinWpf.exe");
                string saverPath = System.IO.Path.Combine(Context.Parameters["target"], "PellelinWpf.scr");

                // Copy the exe to scr
                System.IO.File.Copy(saverPathWithExe, saverPath, true);

                // Get short path name (8.3)
                var shortPath = new System.Text.StringBuilder(saverPath.Length + 1);
                // The capacity is the long path's length plus one for the terminating null. The
                // rundll32 argument is not quoted, so a short path keeps it as one token.
                GetShortPathName(saverPath, shortPath, (uint)shortPath.Capacity);

                // Run the install through rundll32
                System.Diagnostics.Process.Start("rundll32.exe", "desk.cpl,InstallScreenSaver " + shortPath);
            }
            catch (System.Exception ex)
            {
                // Any copy, lookup or launch error is wrapped so the installer reports the commit
                // as failed.
                throw new InstallException("Error", ex);
            }
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            try
            {
                // Errors are swallowed so uninstall goes on even if the .scr cannot be deleted.
                string saverPath = System.IO.Path.Combine(Context.Parameters["target"], "PellelinWpf.scr");

                // Delete the scr
                System.IO.File.Delete(saverPath);
            }
            catch
            {
                // Ignored
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only explicit disposal, not a finalizer, releases the container that
            // InitializeComponent creates.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
