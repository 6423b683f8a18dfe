using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using iExplorer.Utilities;

namespace iExplorer.About
{
    /// <summary>
    /// Interaction logic for IEAbout.xaml
    /// </summary>
    internal partial class IEAbout : Window
    {
        public IEAbout()
        {
            InitializeComponent();
            var rtb = richTextBox1;

            string licensePath = System.IO.Path.Combine(MPUtilities.AppDirectory, "IB-EULA.txt");
            try
            {
                FileStream fileStream = new FileStream(licensePath, FileMode.Open);
                // Loading through the selection puts the file's contents in as plain text at the
                // box's initial selection.
                rtb.Selection.Load(fileStream, System.Windows.DataFormats.Text);
                fileStream.Close();
            }
            catch (Exception ex)
            {
                // Any failure, a missing file included, leaves the box showing the expected path
                // and the full exception text instead of the agreement.
                string errMsg = string.Format("Access denied to the iBrowse End User Licence Agreement file. "
                    + "Please read {0} for important licensing information.\r\n\r\n"
                    + "Exception information:\r\n{1}", licensePath, ex);
                rtb.AppendText(errMsg);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            lbl_copyright.Content = string.Format("Copyright 2008 - {0}", DateTime.Now.Year.ToString());
            
            //Assembly
            var assem = Assembly.GetExecutingAssembly();
            var aname = assem.GetName();
            var ver = aname.Version;

            lbl_version.Content = string.Format("Version: {0}",ver.ToString());          
        }

        private void hl_Selmelin_Click(object sender, RoutedEventArgs e)
        {
            MPUtilities.OpenWebpageURL("https://www.selmelin.com" + MPUtilities.utmString());
        }
    }
}
