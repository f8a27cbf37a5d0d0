using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO.Ports;
using Connectivity;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for ConnectionSetupWindow.xaml
    /// </summary>
    public partial class ConnectionSetupWindow : CustomControls.CustomWindow
    {
        #region MEMBER VARIABLES

        private ConnectionSettings settings;

        /// <summary>
        /// Variable to ignore the selection in port combo box for another periodic selection by combo-refresh button.
        /// It's necessary to prevent selection changed event calls recursively in refreshing combo contents.
        /// </summary>        
        private bool shouldIgnoreComboSelChangeEvent = false;

		#endregion
        #region Event Handler
        /// <summary>
        /// Sets the window modes
        /// </summary>
        /// <param name="settings"></param>
        public ConnectionSetupWindow(ConnectionSettings settings, bool isReadOnly = false)
        {
            // Handlers write into settings as soon as a control changes. Pressing Cancel does not
            // undo those edits.
            InitializeComponent();
            this.IsReadOnly = isReadOnly;
            // In read-only mode the overlay covers the port controls, and OK does nothing.
            this.enableRectangle.Visibility =
                this.IsReadOnly ? Visibility.Visible : Visibility.Collapsed;
            this.settings = settings;
        }

        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Loads the portname
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionSetupWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Any type other than Network falls back to Serial. Checking a radio button raises
            // CheckChanged, which writes the type back into settings.
            if (this.settings.ConnectionType == ConnectionType.Network)
                this.networkRadioButton.IsChecked = true;
            else
                this.serialRadioButton.IsChecked = true;

            // Selection changed event handler may be invoked here.
            InitializePortNameCombo();

            this.serverPortRangeTextBlock.Text = string.Format("[{0}-{1}]", 
                0, 65535);

            this.serverPortTextBox.Text = this.settings.NetworkServerPort.ToString();
        }
        /// <summary>
        /// Invokes when the selecting the serial port combo box.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SerialPortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag keeps selection changes made while the combo is being refilled from writing
            // into settings.
            if(this.shouldIgnoreComboSelChangeEvent || this.settings == null)
                return;

            this.shouldIgnoreComboSelChangeEvent = true;

            var combo = sender as ComboBox;
            this.settings.SerialPortName = combo.SelectedItem as string;

            this.shouldIgnoreComboSelChangeEvent = false;
        }
		/// <summary>
        /// Sets the serial & port name
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshSerialPortButton_Click(object sender, RoutedEventArgs e)
        {
            // Selection changed event handler will be invoked here.
            InitializePortNameCombo();

            // If the saved name is no longer listed, the selection is empty and SerialPortName
            // becomes null.
            this.settings.SerialPortName = this.serialPortCombo.SelectedItem as string;

        }
        /// <summary>
        /// Sets the server port details
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ServerPortTextBox_LostKeyboardFocus(object sender, 
            KeyboardFocusChangedEventArgs e)
        {
            // Text that does not parse, or that falls outside the range shown as [0-65535], is
            // replaced by the stored port. The stored port then stays unchanged.
            int port;
            if(!int.TryParse(this.serverPortTextBox.Text, out port) ||
                !Utility.IsBetweenRange(port, 
                0, 
                65535, true))
            {
                this.serverPortTextBox.Text = this.settings.NetworkServerPort.ToString();
                return;
            }

            this.settings.NetworkServerPort = port;
        }
		/// <summary>
        /// Check for connection type
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ConnectionTypeRadioButton_CheckChanged(object sender, RoutedEventArgs e)
        {
            // This is bound only to Checked, so it runs once for each switch, for the button that
            // became checked.
            if (this.serialRadioButton.IsChecked.Value)
            {
                this.serialPortCombo.IsEnabled = true;
                this.refreshSerialPortButton.IsEnabled = true;
                this.serverPortTextBox.IsEnabled = false;
                this.settings.ConnectionType = ConnectionType.Serial;
            }
            else
            {
                this.serialPortCombo.IsEnabled = false;
                this.refreshSerialPortButton.IsEnabled = false;
                this.serverPortTextBox.IsEnabled = true;
                this.settings.ConnectionType = ConnectionType.Network;
            }
        }
		/// <summary>
		/// In read-only mode OK returns without closing, so only Cancel leaves the dialog.
		/// </summary>
		private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.IsReadOnly)
                return;

            // Only a serial connection needs checking here. The server port has already been
            // validated when the text box lost focus.
            if (this.settings.ConnectionType == ConnectionType.Serial)
            {
                var portName = this.serialPortCombo.SelectedItem as string;
                if(string.IsNullOrEmpty(portName))
                {
                    MessageBox.Show(this, 
                        "Invalid serial port name.", this.Title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
		/// <summary>
		/// The flag stays set while the combo is cleared, so clearing does not write null into
		/// settings. It is cleared before the saved name is reselected, so that selection does
		/// reach settings.
		/// </summary>
		private void InitializePortNameCombo()
        {
            this.shouldIgnoreComboSelChangeEvent = true;
            this.serialPortCombo.Items.Clear();

            // Serial port name should be specified.
            var serialPortList = SerialPort.GetPortNames().ToList();
            // Names are sorted as plain strings, so COM10 comes before COM2.
            serialPortList.Sort();

            foreach (var serialPort in serialPortList)
            {
                this.serialPortCombo.Items.Add(serialPort);
            }
            this.shouldIgnoreComboSelChangeEvent = false;

            this.serialPortCombo.SelectedItem = this.settings.SerialPortName;
        }
    }
}
