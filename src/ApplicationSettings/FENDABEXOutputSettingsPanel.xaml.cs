using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Communications;
using UIHelpers;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for FENDABEXOutputSettingsPanel.xaml
    /// </summary>
    public partial class FENDABEXOutputSettingsPanel : UserControl
    {
        private FENDABEXClient client;
        private bool isEnabled = true;

        public FENDABEXOutputSettingsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one row per output channel from the client's OutputFormats. A format is sent to
        /// the device as soon as its row's selection changes.
        /// </summary>
        public void SetClient(FENDABEXClient client)
        {
            this.client = client;
            SetEnable(!client.IsLocked);

            List<OutputFormatListItem> items = new List<OutputFormatListItem>();
            for (int i = 0; i < client.Profile.NumOfChannels; i++)
            {
                OutputFormatListItem item = new OutputFormatListItem(i, client.OutputFormats[i]);
                item.PropertyChanged += new PropertyChangedEventHandler(this.OutputFormatListItem_PropertyChanged);
                items.Add(item);
            }
            outputFormatListView.ItemsSource = items;
        }

        private void SetEnable(bool isEnabled)
        {
            if (this.isEnabled == isEnabled)
            {
                return;
            }
            this.isEnabled = isEnabled;

            outputFormatListView.IsEnabled = isEnabled;
        }

        private void OutputFormatListItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OutputFormatListItem item = sender as OutputFormatListItem;
            if (item == null || e.PropertyName != "SelectedFormat")
            {
                return;
            }
            // A ComboBox that loses its items pushes -1 back through the binding; that is no
            // format to send.
            if (item.SelectedFormat < 0)
            {
                return;
            }

            // ChannelNumber is 1-based, OutputFormats is indexed from 0.
            int channel = item.ChannelNumber - 1;
            using (CursorHelper cursor = new CursorHelper(Cursors.Wait))
            {
                bool isOk;
                // SystemSetupLock keeps these device commands from interleaving with the update
                // worker's commands.
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    client.OutputFormats[channel] = item.SelectedFormat;
                    isOk = client.SetOutputFormatSettings(channel);
                }
                if (!isOk)
                {
                    Window window = Utility.FindVisualParent<Window>(this);
                    MessageBox.Show(window, "Error!", "Output Format", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
