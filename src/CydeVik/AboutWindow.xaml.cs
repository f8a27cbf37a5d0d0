using System;
using System.IO;
using System.Reflection;
using System.Globalization;

using System.Windows;
using System.Windows.Controls;

using Utilities;

using CustomControls;

namespace CydeVik
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : CustomWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void CustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = string.Format(Properties.Resources.AboutProgramFmtStr, AppHelper.AssemblyTitle);
            this.versionNameTextBlock.Text = string.Format("{0} {1}", AppHelper.AssemblyTitle, AppHelper.AssemblyVersion);
            this.copyRightTextBlock.Text = AppHelper.AssemblyCopyright;
            // GetLastWriteTime returns local time. The invariant culture keeps the year/month/day
            // format the same on every system locale.
            DateTime modificationDate = File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location);
             this.releaseDateTextBlock.Text = string.Format("Release: {0}", modificationDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
        }
    }
}
