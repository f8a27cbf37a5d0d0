using System.ComponentModel;
using Communications;

namespace ControlPanels
{
    /// <summary>
    /// Row model for one input channel in a bindable list: Update turns the channel's port type and
    /// signal state into display strings. Each property raises PropertyChanged only when its value
    /// actually changes, so repeated updates with the same data do not refresh the view.
    /// </summary>
    public class InputChInfoListItem : INotifyPropertyChanged
    {
        #region Member Variables
        private int channelNumber;
        private string portName;
        private string signalStatus;
        private string hdcp;
		#endregion

		#region Event Handler
        /// <summary>
        /// Both arrays are indexed by the zero-based channelId and must contain that index.
        /// </summary>
        public InputChInfoListItem(FENDABEXSignalInfo[] signalInfoList, VideoPortType?[] videoPortInfo, int channelId)
        {
            Update(signalInfoList, videoPortInfo, channelId);
        }
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Property

        public int ChannelNumber
        {
            get
            {
                return channelNumber;
            }

            set
            {
                if (value == channelNumber)
                    return;
                channelNumber = value;

                OnPropertyChanged(this, "ChannelNumber");
            }
        }

        public string PortName
        {
            get
            {
                return portName;
            }

            set
            {
                if (value == portName)
                    return;
                portName = value;

                OnPropertyChanged(this, "PortName");
            }
        }

        public string SignalStatus
        {
            get
            {
                return signalStatus;
            }

            set
            {
                if (value == signalStatus)
                    return;
                signalStatus = value;

                OnPropertyChanged(this, "SignalStatus");
            }
        }

        public string HDCP
        {
            get
            {
                return hdcp;
            }

            set
            {
                if (value == hdcp)
                    return;
                hdcp = value;
                OnPropertyChanged(this, "HDCP");
            }
        }
		#endregion		
		public void Update(FENDABEXSignalInfo[] signalInfoList, VideoPortType?[] videoPortInfo, int channelId)
        {
            // The display number is one-based: channelId 0 shows as 1.
            this.ChannelNumber = channelId + 1;            

            // An unknown port type blanks every column and skips the signal array.
            if (!videoPortInfo[channelId].HasValue)
            {
                this.PortName = "-";
                this.SignalStatus = "-";
                this.HDCP = "-";
                return;
            }

            // Any port type other than SDI is shown as HDMI.
            this.PortName = videoPortInfo[channelId] == VideoPortType.SDI ? "SDI" : "HDMI";            

            // Only a State exactly equal to NoSignal takes this branch; a State with other flags
            // set follows the signal-present path.
            if (signalInfoList[channelId].State == VideoSignalState.NoSignal)
            {
                this.SignalStatus = "X";
                this.HDCP = "-";
                return;
            }

            this.SignalStatus = "○";

            // SDI rows show a signal but no HDCP value, so only HDMI rows reach the flag test
            // below.
            if (videoPortInfo[channelId] == VideoPortType.SDI)
            {
                this.HDCP = "-";
                return;
            }
            
            // HDCP is taken from the IsHdcpOn flag bit of State.
            this.HDCP = (signalInfoList[channelId].State & VideoSignalState.IsHdcpOn) == 0 ? "OFF" : "ON";
        }

        /// <summary>
        /// Callers pass property names as literal strings, which must match the property names for
        /// bindings to update.
        /// </summary>
        private void OnPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
        }
    }
}
