/*
 * Models one output channel's row in a format picker: it holds a zero-based channel index and an
 * index into FormatNames, shows the channel one-based, and raises PropertyChanged when the
 * selected format changes.
 */
using System;
using System.Linq;
using System.ComponentModel;

namespace ApplicationSettings
{
    internal class OutputFormatListItem : INotifyPropertyChanged
    {
        public static readonly string[] FormatNames = new string[] {
            "As Is", "1080 60P", "1080 59.94P", "1080 50P", "1080 60I", "1080 59.94I", "1080 50I",
            "1080 30P", "1080 29.97P", "1080 25P", "720 60P", "720 59.94P", "720 50P", "NTSC", "PAL"
        };

        private int indexChannel;
        private int indexFormat;

        public event PropertyChangedEventHandler PropertyChanged;
        
        public string[] FormatNamesForComboBox { get { return FormatNames; } }
        /// <summary>
        /// Zero-based index 0 shows as channel 1.
        /// </summary>
        public int ChannelNumber { get { return indexChannel + 1; } }
        public int SelectedFormat
        {
            get
            {
                return indexFormat;
            }
            set
            {
                // Assigning the current index again raises no event.
                if (value != indexFormat)
                {
                    indexFormat = value;
                    OnPropertyChanged(this, "SelectedFormat");
                }
            }
        }

        public OutputFormatListItem(int channel, int indexFormat)
        {
            indexChannel = channel;
            // The last name, PAL at index 14, and any higher index fall back to 0 (As Is); 13
            // stays 13, and a negative index is kept as given.
            if (indexFormat < FormatNames.Count() - 1) // last item is temporary
            {
                SelectedFormat = indexFormat;
            }
            else
            {
                SelectedFormat = 0;
            }
        }

        private void OnPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
