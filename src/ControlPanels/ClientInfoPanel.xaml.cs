/*
 * Shows the details of the single device selected in the control center, and shows a count or a
 * blank state for other selections. The constructor subscribes to three control center events. A
 * selection change rebuilds the info box and one channel row per profile channel. An input-signal
 * change refreshes the existing rows in place by index, and a name change redraws only the header.
 */
namespace ControlPanels
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using Communications;
    using System.IO.Ports;

    /// <summary>
    /// Interaction logic for ClientInfoPanel.xaml
    /// </summary>
    public partial class ClientInfoPanel : UserControl
    {
        #region constructors

        public ClientInfoPanel()
        {
            InitializeComponent();

            ControlCenter.Instance.SelectionChanged += ControlCenter_SelectionChanged;
            ControlCenter.Instance.InputSignalChanged += ControlCenter_InputSignalChanged;
            ControlCenter.Instance.NameChanged += ControlCenter_NameChanged;
        }

        #endregion // constructors

        #region methods

        private void ClearInfoBox()
        {
            modelTextBlock.Text = string.Empty;
            versionTextBlock.Text = string.Empty;
            ipTextBlock.Text = string.Empty;
            macAddrTextBlock.Text = string.Empty;
            fanStateTextBlock.Text = string.Empty;
            referenceStateTextBlock.Text = string.Empty;
            lockStateTextBlock.Text = string.Empty;
        }

        private void UpdateInfoBoxHeader(FENDABEXClient client)
        {
            // Formats as "alias : frame id", with "undefined" for a null or empty alias; an empty
            // alias with frame id 3 gives "undefined : 3".
            clientInfoGroupBox.Header = string.Format("{0} : {1}", (string.IsNullOrEmpty(client.Alias)) ? "undefined" : client.Alias, client.FrameId.Value);
        }

        private void UpdateInfoBox(FENDABEXClient client)
        {
            UpdateInfoBoxHeader(client);

            modelTextBlock.Text = client.ModelName;

            // The PLD version is shown only when the profile supports PLD update; otherwise only
            // firmware is shown.
            if (client.Profile.IsPldUpdateSupported)
            {
                versionTextBlock.Text = string.Format("FW {0} / PLD {1}", client.FirmwareVersion, client.PldVersion);
            }
            else
            {
                versionTextBlock.Text = string.Format("FW {0}", client.FirmwareVersion);
            }

            ipTextBlock.Text = string.Format("{0} / {1}", client.NetworkInfo.AddressMode.ToString(), client.NetworkInfo.IP.ToString());
            macAddrTextBlock.Text = Utilities.Utility.MacAddressToString(client.NetworkInfo.MacAddress);
            
            // "-" marks a feature the profile lacks, which keeps it distinct from an Off state.
            if (client.Profile.IsFanExist)
            {
                fanStateTextBlock.Text = (client.IsFanOn) ? "On" : "Off";
            }
            else
            {
                fanStateTextBlock.Text = "-";
            }

            if (client.Profile.IsReferenceSignalSupported)
            {
                // "O" means a reference signal is present and "X" means it is absent.
                referenceStateTextBlock.Text = (client.HasReferenceSignal) ? "O" : "X";
            }
            else
            {
                referenceStateTextBlock.Text = "-";
            }

            if (client.IsFrontLockSupported)
            {
                lockStateTextBlock.Text = client.IsFrontLockOn ? "On" : "Off";
            }
            else
            {
                lockStateTextBlock.Text = "-";
            }
        }

        private void UpdateChannelInfo(FENDABEXClient client)
        {
            // Row i is built for channel index i, and ControlCenter_InputSignalChanged depends on
            // that order when it updates rows by position.
            this.channelInfoListView.Items.Clear();

            for (int i = 0; i < client.Profile.NumOfChannels; ++i)
            {
                this.channelInfoListView.Items.Add(new InputChInfoListItem(
                        client.SignalInfo, client.Profile.VideoPortInfo, i));
            }
        }

        private void ControlCenter_SelectionChanged(object sender, List<StatusListItem> selectedItems)
        {
            // A null list and an empty list are treated alike and return the panel to its generic
            // "Information" header.
            if (selectedItems == null || selectedItems.Count == 0)
            {
                clientInfoGroupBox.Header = "Information";
                this.channelInfoListView.Items.Clear();
                ClearInfoBox();
            }
            else if (selectedItems.Count > 1)
            {
                // Selecting three devices, for example, shows "3 devices" and clears both the
                // channel list and the detail fields.
                clientInfoGroupBox.Header = string.Format("{0} devices", selectedItems.Count);
                this.channelInfoListView.Items.Clear();
                ClearInfoBox();
            }
            else
            {
                UpdateInfoBox(selectedItems[0].Client);
                UpdateChannelInfo(selectedItems[0].Client);
            }
        }

        private void ControlCenter_InputSignalChanged(object sender, InputSignalSettingsChangedInfo info)
        {
            // Updates the rows already built instead of rebuilding, so the row count stays as set
            // by the last selection and index i is passed as the channel.
            for (int i = 0; i < this.channelInfoListView.Items.Count; ++i)
            {
                InputChInfoListItem item = this.channelInfoListView.Items[i] as InputChInfoListItem;
                item.Update(info.SignalInfos, info.PortInfo, i);
            }
        }

        private void ControlCenter_NameChanged(object sender, FENDABEXClient client)
        {
            // The header shows a device only while it is the one selected device.
            List<FENDABEXClient> selectedClients = ControlCenter.Instance.GetSelectedClients(client.Owner as FENDABEXCommServer);
            if (selectedClients != null && selectedClients.Count == 1 && selectedClients[0] == client)
            {
                UpdateInfoBoxHeader(client);
            }
        }

        #endregion // methods
    }
}
