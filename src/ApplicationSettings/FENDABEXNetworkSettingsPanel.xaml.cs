using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Communications;
using UIHelpers;
using Utilities;

namespace ApplicationSettings
{
    /// <summary>
    /// Interaction logic for FENDABEXNetworkSettingsPanel.xaml
    /// </summary>
    public partial class FENDABEXNetworkSettingsPanel : UserControl
    {
        private FENDABEXClient client;
        private bool isEnabled = true;

        public FENDABEXNetworkSettingsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// May be called again for the same panel when the client is replaced; every control is
        /// filled from the new client's NetworkInfo.
        /// </summary>
        public void SetClient(FENDABEXClient client)
        {
            this.client = client;
            SetEnable(!client.IsLocked);

            FENDABEXNetworkInfo info = client.NetworkInfo;
            if (info.AddressMode == IPAddressMode.DHCP)
            {
                dhcpRadioButton.IsChecked = true;
            }
            else
            {
                staticRadioButton.IsChecked = true;
            }
            ipAddressControl.IPAddress = info.IP;
            gatewayControl.IPAddress = info.GatewayIP;
            subnetMaskControl.IPAddress = info.SubnetMask;
            macAddressTextBlock.Text = Utility.MacAddressToString(info.MacAddress);
            serverIPControl.IPAddress = info.ServerIP;
            serverPortTextBox.Text = info.ServerPort.ToString();

            // Checked is not raised when the same mode is set again, so this is not left to the
            // radio button handler.
            UpdateAddressControlsEnable();
        }

        private void SetEnable(bool isEnabled)
        {
            if (this.isEnabled == isEnabled)
            {
                return;
            }
            this.isEnabled = isEnabled;

            dhcpRadioButton.IsEnabled = isEnabled;
            staticRadioButton.IsEnabled = isEnabled;
            serverIPControl.IsEnabled = isEnabled;
            serverPortTextBox.IsEnabled = isEnabled;
            applyButton.IsEnabled = isEnabled;
            UpdateAddressControlsEnable();
        }

        /// <summary>
        /// The device's own address fields are edited only for a static address.
        /// </summary>
        private void UpdateAddressControlsEnable()
        {
            bool isStatic = this.isEnabled && staticRadioButton.IsChecked == true;
            ipAddressControl.IsEnabled = isStatic;
            gatewayControl.IsEnabled = isStatic;
            subnetMaskControl.IsEnabled = isStatic;
        }

        private void AddressModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            UpdateAddressControlsEnable();
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            Window window = Utility.FindVisualParent<Window>(this);

            int port;
            if (!int.TryParse(serverPortTextBox.Text, out port) || !Utility.IsBetweenRange(port, 0, 65535, true))
            {
                MessageBox.Show(window, "Server port must be a number from 0 to 65535.", "Network Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Starting from the client's settings keeps its MacAddress, which is not edited here.
            FENDABEXNetworkInfo info = client.NetworkInfo;
            info.AddressMode = (dhcpRadioButton.IsChecked == true ? IPAddressMode.DHCP : IPAddressMode.Static);
            info.ServerPort = port;
            try
            {
                info.IP = ipAddressControl.IPAddress;
                info.GatewayIP = gatewayControl.IPAddress;
                info.SubnetMask = subnetMaskControl.IPAddress;
                info.ServerIP = serverIPControl.IPAddress;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                // IPAddressControl parses each field with byte.Parse, which throws on an empty
                // field or one above 255.
                MessageBox.Show(window, "Invalid IP address.", "Network Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            using (CursorHelper cursor = new CursorHelper(Cursors.Wait))
            {
                bool isOk;
                // SystemSetupLock keeps these device commands from interleaving with the update
                // worker's commands.
                lock (ControlCenter.Instance.SystemSetupLock)
                {
                    isOk = client.SetNetworkSettings(info);
                }
                if (!isOk)
                {
                    MessageBox.Show(window, "Error!", "Network Setup", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
