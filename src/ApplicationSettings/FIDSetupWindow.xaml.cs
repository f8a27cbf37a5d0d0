/*
 * Lets the user choose which frame IDs pass a filter by editing the FIDFilterSettings given to the
 * constructor. The constructor adds one checkbox for each ID in FENDABEXClient.FrameIdRange. On
 * Loaded, the controls are set from the settings. UpdateFilterControls re-syncs the boxes after
 * the All or None button rewrites the filter set. The filter switch and the All and None buttons
 * write into this.settings at once. OK rebuilds the filter set from the checkboxes and closes with
 * DialogResult true only if the result passes its check.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Communications;
using CustomControls;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for FIDSetupWindow.xaml
    /// </summary>
    public partial class FIDSetupWindow : CustomWindow
    {
        private FIDFilterSettings settings;

        public FIDSetupWindow(FIDFilterSettings settings, bool isReadOnly = false)
        {
            InitializeComponent();

            // OkButton_Click and UpdateFilterControls read each frame ID back from the Tag as an
            // int.
            for (int fid = FENDABEXClient.FrameIdRange.Min; fid <= FENDABEXClient.FrameIdRange.Max; fid++)
            {
                this.filterPanel.Children.Add(new CheckBox { Content = fid.ToString(), Tag = fid, Margin = new Thickness(0, 0, 8, 4) });
            }

            // In read-only mode enableRectangle is shown, and OK returns without touching the
            // filter set or closing the window.
            this.IsReadOnly = isReadOnly;
            this.enableRectangle.Visibility = this.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
            this.settings = settings;
        }

        public bool IsReadOnly { get; private set; }

        private void FIDSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            
            // The panel and the All and None buttons are enabled only while the filter switch is
            // on, the same rule UseFilterCheckBox_Click applies on later clicks.
            this.useFilterCheckBox.IsChecked = this.settings.UserFrameIdFilter;
            this.filterPanel.IsEnabled = this.settings.UserFrameIdFilter;
            this.allButton.IsEnabled = this.settings.UserFrameIdFilter;
            this.noneButton.IsEnabled = this.settings.UserFrameIdFilter;
            UpdateFilterControls();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.IsReadOnly)
            {
                return;
            }

            // The set is rebuilt from scratch, so unchecked IDs drop out. Every panel child is a
            // CheckBox added by the constructor, so the cast and the int unbox hold.
            this.settings.Filter.Clear();
            foreach (UIElement child in this.filterPanel.Children)
            {
                CheckBox checkBox = child as CheckBox;
                if (checkBox.IsChecked.Value)
                {
                    this.settings.Filter.Add((int)checkBox.Tag);
                }
            }
            
            // An empty selection is refused only while the filter is on; the window then stays
            // open for another choice.
            if (this.settings.UserFrameIdFilter && this.settings.Filter.Count == 0)
            {
                MessageBox.Show(this, "Please one or more frame IDs!", "Frame ID", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void UseFilterCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox senderCheckBox = sender as CheckBox;
            this.settings.UserFrameIdFilter = senderCheckBox.IsChecked.Value;
            this.filterPanel.IsEnabled = this.settings.UserFrameIdFilter;
            this.allButton.IsEnabled = this.settings.UserFrameIdFilter;
            this.noneButton.IsEnabled = this.settings.UserFrameIdFilter;
        }

        private void AllButton_Click(object sender, RoutedEventArgs e)
        {
            this.settings.Filter.Clear();
            // Example: for a range of 1 to 4, the set becomes {1, 2, 3, 4} and all four boxes are
            // then checked.
            for (int i = FENDABEXClient.FrameIdRange.Min; i <= FENDABEXClient.FrameIdRange.Max; i++)
            {
                this.settings.Filter.Add(i);
            }
            UpdateFilterControls();
        }

        private void NoneButton_Click(object sender, RoutedEventArgs e)
        {
            this.settings.Filter.Clear();
            UpdateFilterControls();
        }

        private void UpdateFilterControls()
        {
            foreach (UIElement child in this.filterPanel.Children)
            {
                CheckBox checkBox = child as CheckBox;
                int frameId = (int)checkBox.Tag;
                checkBox.IsChecked = this.settings.Filter.Contains(frameId);
            }
        }
    }
}
