/*
 * Declares a three-valued ChildSelection enum and a code-behind Page class whose empty constructor
 * does no setup of its own.
 */
using System.Windows;
using System.Windows.Controls;


namespace Microsoft.Samples.IxsaTec.WPFSamples.FolderPicker

{
    public enum ChildSelection { All, Some, None };

    /// <summary>
    /// Interaction logic for FolderPickerPage.xaml
    /// </summary>
    public partial class FolderPickerPage : System.Windows.Controls.Page
    {
        public FolderPickerPage()
        {
        }
    }
}
