/*
 * Main application window. On load it reads the settings and restores the window layout. On
 * closing it asks before stopping a running session, then saves the layout. The connection and
 * frame-ID setup menus each edit a clone of the current settings in a modal dialog. The clone is
 * stored and saved only when the dialog returns true and the content has changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlPanels;
using ApplicationSettings;
using Communications;

namespace CydeVik
{
    public partial class MainWindow : CustomControls.CustomWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnSystemMenuAbout()
        {
            AboutWindow aboutWnd = new AboutWindow();
            aboutWnd.Owner = this;
            aboutWnd.ShowDialog();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Settings.LoadSettings();
            Settings.Layout.RestoreWindowLayout(this, mainGrid, this.Width, this.Height);
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (ControlCenter.Instance.IsRunning)
            {
                string info = "Do you want to close current session and exit the program?";
                // Cancel keeps both the session and the window open. OK stops the session before
                // the layout is saved.
                MessageBoxResult result = MessageBox.Show(this, info, this.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }
                ControlCenter.Instance.Stop();
            }

            // This is also reached when no session is running, so the layout is saved on every
            // close that is not cancelled.
            Settings.Layout.Update(this, mainGrid);
            Settings.Layout.Save(PathInfo.LayoutSettingsPath);
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
        }

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void AboutAppMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The menu item and the system-menu About entry share the same handler.
            OnSystemMenuAbout();
        }

        private void ConnectionSetupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Working on a clone means a cancelled dialog leaves Settings.Connection untouched.
            ConnectionSettings connSettings = Settings.Connection.Clone() as ConnectionSettings;

            ConnectionSetupWindow connSetupWindow = new ConnectionSetupWindow(connSettings,
                ControlCenter.Instance.IsRunning);

            connSetupWindow.Owner = this;

            bool? connSetupResult = connSetupWindow.ShowDialog();

            if ( (bool)connSetupResult == false)
                return;

            if (connSettings.Equals(Settings.Connection))
                return;

            Settings.Connection = connSettings;
            
            Settings.Connection.Save(PathInfo.ConnectionSettingsPath);
        }

        private void FIDSetupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FIDFilterSettings settings = Settings.FIDFilter.Clone() as FIDFilterSettings;

            FIDSetupWindow setupWindow = new FIDSetupWindow(settings, ControlCenter.Instance.IsRunning);

            setupWindow.Owner = this;

            bool? setupResult = setupWindow.ShowDialog();

            if ((bool)setupResult == false)
                return;

            // Equals compares the flag and the ID list in order. An unchanged filter therefore
            // skips both the assignment and the file write.
            if (settings.Equals(Settings.FIDFilter))
                return;

            Settings.FIDFilter = settings;

            Settings.FIDFilter.Save(PathInfo.FIDFilterSettingsPath);
        }
    }
}
