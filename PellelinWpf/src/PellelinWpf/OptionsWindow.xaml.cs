/*
 * Lets the user view and change two persisted settings, a folder path and a player frame interval.
 * On load, the saved values are copied into the text box and combo box. The OK handler checks that
 * the folder exists, writes both values back and saves them before closing. Cancel closes without
 * writing anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.IO;
using Emulation.Computers.ZxSpectrum;




namespace PellelinWpf
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
   public partial class OptionsWindow : Window
    {
       
       

        public OptionsWindow()
        {
            InitializeComponent();
            
        }


        /// <summary>
        /// Replaces the path text only when the folder dialog returns OK, so cancelling the dialog
        /// leaves the current text untouched.
        /// </summary>
        private void RzxPathButton_Click(object sender, RoutedEventArgs e)
        {
            using
            (
                var dialog = new System.Windows.Forms.FolderBrowserDialog()
            )
            {
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    rzxPathTextBox.Text = dialog.SelectedPath;
            }
        }

        private void LoadedHandler(object sender, RoutedEventArgs e)
        {
            var folder = Properties.Settings.Default.RzxPath;
            // Falls back to the user's personal documents folder when the saved path does not
            // exist, so the box starts with an existing folder.
            if (Directory.Exists(folder) == false)
                folder = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            
            rzxPathTextBox.Text = folder;


            int frameInterval = Properties.Settings.Default.FrameInterval;
            foreach (ComboBoxItem item in playerSpeedCombo.Items)
            {
                // Each item's Tag holds the interval as text. The first item whose parsed value
                // matches is selected; if none matches, nothing is selected.
                if (int.Parse(item.Tag.ToString()) == frameInterval)
                {
                    playerSpeedCombo.SelectedItem = item;
                    break;
                }
            }
        }

        private void OKButtonHandler(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(rzxPathTextBox.Text) == false)
            {
                MessageBox.Show("Please select another folder", "The folder selected does not exists", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            Properties.Settings.Default.RzxPath = rzxPathTextBox.Text;

            var selectedItem = (ComboBoxItem)playerSpeedCombo.SelectedItem;
            // With no item selected, the stored interval keeps its previous value.
            if (selectedItem != null)
                Properties.Settings.Default.FrameInterval = int.Parse(selectedItem.Tag.ToString());

            Properties.Settings.Default.Save();
            this.Close();
        }

        private void CancelButtonHandler(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
