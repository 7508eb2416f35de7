/*
 * Lets the user pick an AGL file and opens a MainWindow that runs it; when the program gets a
 * command-line argument, this happens at once during construction. Any exception thrown while
 * building or showing that window is caught and reported in a generic message box.
 */
namespace AGL_Reader {
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.IO;
    using System.Windows.Threading;
    using System.Windows.Forms;
    
    
    /// <summary>
    /// StartForm
    /// </summary>
    public partial class StartForm : System.Windows.Window {
        
        /// <summary>
        /// Stays null until a file is picked in the dialog; Start then passes null to MainWindow,
        /// which throws, and the catch in startButton_Click shows the error message.
        /// </summary>
        private System.String path;
        
        /// <summary>
        /// AGL_Reader.StartForm constructor
        /// </summary>
        public StartForm() {
            this.InitializeComponent();
            
            // This writes "<arg>.tempAGL" without line breaks, and MainWindow(string) then makes
            // and later deletes its own copy of it, "<arg>.tempAGL.tempAGL".
            if (System.Environment.GetCommandLineArgs().Length > 1) {
                String[] s = System.Environment.GetCommandLineArgs();
                try
                {
                    String content_dirty = System.IO.File.ReadAllText(s[1]);
                    String content_formatted = content_dirty.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
                    StreamWriter sw = new StreamWriter(s[1] + ".tempAGL", false);
                    sw.Write(content_formatted);
                    sw.Close();

                    String tempfile = s[1] + ".tempAGL";
                    MainWindow m = new MainWindow(tempfile);
                    m.Show();
                }
                catch
                {
                    // Only errors thrown up to m.Show land here; the later timer-driven steps run
                    // outside this try.
                    System.Windows.MessageBox.Show("An error occured during the process!");
                }
            }
        }
        
        /// <summary>
        /// Cancelling the dialog leaves path as it was, so the box shows the earlier pick.
        /// </summary>
        private void browseButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Patterns come in description|pattern pairs; whatever extension is chosen, the
            // content still has to parse as XML.
            openFileDialog.Filter = "AGL Files |*.agl|XML Files|*.xml|TXT files|*.txt|All Files (*.*)|*.*";
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    path = openFileDialog.FileName;

                }
            pathTextBox.Text = path;
        }
        
        private void startButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            try
            {
                MainWindow m = new MainWindow(path);
                // Once shown, the window runs on its own timer while this form stays open.
                m.Show();
            }
            catch
            {
                System.Windows.MessageBox.Show("An error occured during the process!");
            }
        }
    }
}
