namespace UIHelpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;
    using Communications;

    /// <summary>
    /// Converts the routing of one output into the text shown for it: empty for an unsupported
    /// output (or null), "-" for a disconnected one, and otherwise the 1-based number of the
    /// input routed to it.
    /// </summary>
    [ValueConversion(typeof(FENDABEXVideoChannels), typeof(string))]
    public sealed class FENDABEXVideoChannelsToChannelStringConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            FENDABEXVideoChannels channel = value as FENDABEXVideoChannels;
            if (channel == null || !channel.IsSupported)
            {
                return string.Empty;
            }
            if (!channel.IsConnected)
            {
                return "-";
            }
            // InputChId is zero-based.
            return (channel.InputChId + 1).ToString(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // No need to convert back
            throw new NotSupportedException();
        }

        #endregion
    }
}
