using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Connectivity;
using Utilities;

namespace Communications {
    /// <summary>
    /// Client of a routing switcher device.
    /// </summary>
    public sealed class FENDABEXClient : DeviceBase {
        #region Constructors

        /// <summary>
        /// FENDABEXClient constructor.
        /// </summary>
        public FENDABEXClient(Connection connection, object owner)
            : base(DeviceType.RoutingSwitcher) {
            Owner = owner;
            commHelper = new FENDABEXCommHelper();
            // FrameId stays null until Identify copies it from the system info reply. While it is
            // null, OnMessageReceived does not filter by frame, and only the system info and model
            // ID reply handlers accept replies; the others return false without a frame ID.
            FrameId = null;
            Connection = connection;
            PacketPool = new PacketPool(DefaultPacketPoolSize);
        }

        /// <summary>
        /// Presetting FrameId lets replies be filtered by frame and lets the frame-checking reply
        /// handlers work before Identify runs. In serial connection-sharing mode it is also the
        /// value sent in byte 3 of each request.
        /// </summary>
        public FENDABEXClient(Connection connection, object owner, byte? frameId)
            : this(connection, owner) {
            FrameId = frameId;
        }

        /// <summary>
        /// Replaces the helper created by the chained constructor, so several clients can share
        /// one. The helper supplies message IDs, the working mode stored for this client, and the
        /// busy and updating flags the monitoring thread reads.
        /// </summary>
        public FENDABEXClient(Connection connection, object owner, byte? frameId, FENDABEXCommHelper commHelper)
            : this(connection, owner, frameId) {
            this.commHelper = commHelper;
        }



        /// <summary>
        /// Wraps an accepted TcpClient in a TCPConnection for this client, with the read buffer the
        /// same size as the packet pool.
        /// </summary>
        public FENDABEXClient(TcpClient tcpClient, object owner)
            : base(DeviceType.RoutingSwitcher) {
            Owner = owner;
            commHelper = new FENDABEXCommHelper();
            FrameId = null;
            // Any exception from setting the socket options is swallowed, so construction goes on
            // with whatever options the socket already has.
            try {
                tcpClient.SendTimeout = 1000;
                tcpClient.SendBufferSize = 24;
                // NoDelay turns off Nagle's algorithm, so short request frames are sent at once
                // instead of being held back to merge with later data.
                tcpClient.NoDelay = true;
            }
            catch (Exception) { }

            Connection = new TCPConnection(tcpClient, this);
            Connection.ReadBufferSize = DefaultPacketPoolSize;
            PacketPool = new PacketPool(DefaultPacketPoolSize);
        }
        #endregion

        #region Public classes and definitions
        /// <summary>
        /// Bounds for the first byte of a received frame, which is its total length. ParsePacket
        /// drops any frame whose length byte falls outside 6 to 64. Six is the size of a frame with
        /// no payload: five header bytes and the checksum.
        /// </summary>
        public const int MinReceiveMessageSize = 6;
        public const int MaxReceiveMessageSize = 64;
        /// <summary>
        /// Size of the receive packet pool and, in the TcpClient constructor, of the connection
        /// read buffer too.
        /// </summary>
        public const int DefaultPacketPoolSize = 2048;



        /// <summary>
        /// Compared with byte 4 of a six-byte reply in DefaultReplyMessageHandler; any value other
        /// than AckCode there is recorded as a failure.
        /// </summary>
        private const byte AckCode = 0x0c;
        private const byte NackCode = 0x0b;
        /// <summary>
        /// Byte 1 of every frame. ParsePacket uses it to resynchronise, and reply handlers require
        /// byte 1 of a reply to match the request's.
        /// </summary>
        private const byte FENDABEXCommandGroupId = 0x40;

        /// <summary>
        /// FENDABEX command list
        /// </summary>
        private enum ControlCommands : byte {
            /// <summary>
            /// Values go into byte 4 of a request. Most reply handlers accept a reply only if its
            /// byte 4 equals the request's, so a reply must echo the command it answers.
            /// </summary>
            SetAllChannel = 0x01,
            SetChannel = 0x02,
            SetSystemSettings = 0x03,
            Update = 0x04,
            SetNetworkSettings = 0x05,
            SetServerSettings = 0x06,
            SetFrontLockState = 0x07,
            SetEDID = 0x08,
            SetRecall = 0x09,
            SetStore = 0x0A,
            SetOutputFormat = 0x0B,
            GetSysInfo = 0x10,
            GetStatus = 0x11,
            GetInputSignalInfo = 0x12,
            GetNetworkInfo = 0x13,
            GetOutputChannelInfo = 0x14,
            GetModelId = 0x15,
            GetMacAddress = 0x16,
            GetOutputFormat = 0x17,
        }

        /// <summary>
        /// Frame IDs run from 0 to 15, so MaxClients is 15 - 0 + 1 = 16.
        /// </summary>
        public static readonly Range<byte> FrameIdRange = new Range<byte>(0, 15);
        public static readonly int MaxClients = FrameIdRange.Max - FrameIdRange.Min + 1;



        /// <summary>
        /// IP, Input and Output are set from bits of the status reply and tell CheckStatus which
        /// details to fetch. Misc is set after a front lock command so the next CheckStatus polls
        /// status at once instead of waiting out its one-second throttle. All is the four bits
        /// together.
        /// </summary>
        [Flags]
        internal enum StatusChangedFlag : byte {
            NoChange = 0x0,
            IP = 0x01,
            Input = 0x02,
            Output = 0x04,
            Misc = 0x08,
            All = 0x0F
        }

        /// <summary>
        /// These events can fire on the monitoring thread, because CheckIdentification,
        /// CheckDeviceID, CheckStatus and the error check in StatusMonitoringProc reach the On...
        /// helpers. Handlers therefore run on that thread unless they marshal elsewhere.
        /// </summary>
        public delegate void IdentifiedEventDelegate(object sender);
        public delegate void DeviceIdChangedEventDelegate(object sender);
        public delegate void CommunicationErrorDetectedDelegate(object sender);
        public delegate void SettingsChangedDelegate(object sender, ClientSettingsChangedEventArgs e);
        public event IdentifiedEventDelegate Identified;
        public event DeviceIdChangedEventDelegate DeviceIdChanged;
        public event CommunicationErrorDetectedDelegate CommunicationErrorDetected;
        public event SettingsChangedDelegate SettingsChanged;
        #endregion

        #region Private member variables
        private bool disposed;

        private Version firmwareVersion;
        private Version pldVersion;

        /// <summary>
        /// Starting with the dummy profile lets Profile members such as NumOfChannels and
        /// ProtocolVer be read before a model ID arrives; ConfigureModel swaps in the real one.
        /// </summary>
        private FENDABEXProfile profile = FENDABEXProfileManager.Instance.DummyProfile;
        private bool isActive;
        private FENDABEXCommHelper commHelper;

        /// <summary>
        /// Sized for the largest model. Identify creates the entries and marks as supported only
        /// the first NumOfChannels outputs, plus the monitor output where the profile has one.
        /// </summary>
        private FENDABEXVideoChannels[] videoChannels = new FENDABEXVideoChannels[FENDABEXProfile.MaxOutputs];

        private FENDABEXSignalInfo[] inputSignalInfo = new FENDABEXSignalInfo[FENDABEXProfile.MaxChannels];
        /// <summary>
        /// One bit per user output channel, masked by the profile's AvailableOutChFlag because it
        /// is only written through the SelectedOutChFlag setter.
        /// </summary>
        private ulong selectedOutChFlag;
        private int selectedInputCh = -1;
        #endregion

        #region Monitoring thread
        /// <summary>
        /// Volatile so the monitoring loop sees a stop request written by the thread calling
        /// StopStatusMonitoring.
        /// </summary>
        private volatile bool shouldStopMonitoringThread;
        private Thread monitoringThread;
        /// <summary>
        /// Shared throttle timestamp for CheckModelID, CheckIdentification and CheckDeviceID, so a
        /// retry by one also delays the others.
        /// </summary>
        private DateTime lastIdentificationCheckTime;
        private DateTime lastStateCheckTime;
        private DateTime outputFormatSettingCheckTime;
        /// <summary>
        /// Written by the routing and front lock commands on the caller's thread, and read and
        /// cleared by CheckStatus on the monitoring thread.
        /// </summary>
        private StatusChangedFlag statusChangedFlag;
        #endregion




        #region Public member variables

        /// <summary>
        /// UpdateOutputSettings copies 16 entries into this array, so it must hold at least 16.
        /// </summary>
        private int[] outputFormats = new int[FENDABEXProfile.MaxOutputs];

        /// <summary>
        /// Gets whether this device is active one.
        /// </summary>
        public bool IsActive {
            get { return isActive; }
        }

        /// <summary>
        /// Gets whether the client is busy.
        /// </summary>
        public bool IsBusy {
            // Any working mode other than Idle counts as busy; CheckDeviceID uses this to poll the
            // MAC address more often.
            get { return WorkingMode != Communications.WorkingMode.Idle; }
        }

        /// <summary>
        /// Gets or sets the working mode.
        /// </summary>
        public WorkingMode WorkingMode {
            // The working mode is kept by the comm helper, keyed by this client, not in a field
            // here.
            get { return commHelper.GetWorkingMode(this); }
            set { commHelper.SetWorkingMode(this, value); }
        }

        /// <summary>
        /// Gets owner of this client.
        /// </summary>
        public object Owner { get; private set; }

        /// <summary>
        /// Gets frame ID of this device.
        /// </summary>
        public byte? FrameId { get; private set; }

        /// <summary>
        /// Gets whether the client has identified its model.
        /// </summary>
        public bool HasModelID { get; private set; }

        /// <summary>
        /// Gets whether this device is identified or not.
        /// </summary>
        public bool IsIdentified { get; private set; }

        /// <summary>
        /// Gets profile of the device.
        /// </summary>
        public FENDABEXProfile Profile {
            get { return profile; }
            private set { profile = value; }
        }

        /// <summary>
        /// Gets or sets whether the device is locked.
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Gets system state of the device.
        /// </summary>
        public SystemState? SysState { get; private set; }

        /// <summary>
        /// Gets whether fan is on.
        /// </summary>
        public bool IsFanOn { get; private set; }

        /// <summary>
        /// Gets whether front lock is supported by this client.
        /// </summary>
        public bool IsFrontLockSupported { get; private set; }

        /// <summary>
        /// Gets whether front lock is enabled.
        /// </summary>
        public bool IsFrontLockOn { get; private set; }

        /// <summary>
        /// Gets whether the client has valid reference signal.
        /// </summary>
        public bool HasReferenceSignal { get; private set; }

        /// <summary>
        /// Gets firmware version string.
        /// </summary>
        public string FirmwareVersion { get { return string.Format("{0}.{1}", firmwareVersion.Major, firmwareVersion.Minor); } }

        /// <summary>
        /// Gets PLD version string.
        /// </summary>
        public string PldVersion { get { return string.Format("{0:X2}", pldVersion.Minor); } }

        /// <summary>
        /// Gets MAC address of the device.
        /// </summary>
        public PhysicalAddress MacAddress { get { return NetworkInfo.MacAddress; } }

        /// <summary>
        /// Gets network settings of the device.
        /// </summary>
        public FENDABEXNetworkInfo NetworkInfo { get; private set; }

        /// <summary>
        /// Gets or sets selected output channel flag.
        /// </summary>
        public ulong SelectedOutChFlag {
            get { return selectedOutChFlag; }
            // Bits for outputs the current profile lacks are dropped: a value of 0b1111 with
            // AvailableOutChFlag 0b0101 stores 0b0101.
            set { selectedOutChFlag = value & Profile.AvailableOutChFlag; }
        }

        /// <summary>
        /// Gets or sets selected input channel. (-1 if no channel is selected).
        /// </summary>
        public int SelectedInputCh {
            get { return selectedInputCh; }
            set {
                // Values at or above NumOfChannels become -1, and anything lower is stored as
                // given; with eight channels, 8 gives -1 and 3 gives 3.
                if (value >= Profile.NumOfChannels) {
                    selectedInputCh = -1;
                }
                else {
                    selectedInputCh = value;
                }

            }
        }

        /// <summary>
        /// Gets channel settings (output -> input).
        /// </summary>
        public FENDABEXVideoChannels[] VideoChannels {
            get { return videoChannels; }
            private set { videoChannels = value; }
        }

        /// <summary>
        /// Gets signal information of input channels.
        /// </summary>
        public FENDABEXSignalInfo[] SignalInfo {
            get { return inputSignalInfo; }
            private set { inputSignalInfo = value; }
        }

        /// <summary>
        /// Gets whether this client is operating in connection-sharing mode or not.
        /// </summary>
        private bool IsConnectionSharingMode {
            // True for any serial connection, whether owned by this client or shared through a
            // SerialCommServer. In that mode requests carry the real frame ID in byte 3 instead of
            // 0xff, and CheckDeviceID compares the MAC address to notice a different unit on that
            // frame.
            get {
                return (
                    Connection != null &&
                    Connection.Type != null &&
                    Connection.Type == ConnectionType.Serial
                );
            }
        }

        /// <summary>
        /// Gets DIP switch selection value.
        /// </summary>
        public int DIPSwitchSelection { get; private set; }

        /// <summary>
        /// Get output formats.
        /// </summary>
        public int[] OutputFormats {
            get { return outputFormats; }
            private set { outputFormats = value; }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Frame ID 7 gives "FENDABEX07", 12 gives "FENDABEX12".
        /// </summary>
        public static string GetDefaultClientName(byte frameId) {
            // The D2 format pads to two digits, so frame ID 3 gives "FENDABEX03".
            return string.Format("FENDABEX{0:D2}", frameId);
        }

        /// <summary>
        /// True for "FENDABEX" in any case followed by digits only or by nothing. "fendabex07" and "FENDABEX" are
        /// reserved; "FENDABEX1a" and "BR" are not.
        /// </summary>
        public static bool IsReservedClientName(string name) {
            if (string.IsNullOrEmpty(name)) return false;
            int len = name.Length;
            // Names shorter than eight characters are ruled out before Substring, which would
            // otherwise throw.
            if (len < 8) return false;
            if (!name.Substring(0, 8).Equals("FENDABEX", StringComparison.OrdinalIgnoreCase)) return false;
            if (len == 8) return true;
            for (int i = 8; i < len; i++) {
                if (!char.IsDigit(name[i])) return false;
            }
            return true;
        }
        

        /// <summary>
        /// The same reference counts as identical. Otherwise both MAC addresses must be known and
        /// equal, so a client without a MAC never matches another.
        /// </summary>
        public static bool IsIdentical(FENDABEXClient client1, FENDABEXClient client2) {
            if (client1 == client2)
                return true;
            if (client1.MacAddress == null || client2.MacAddress == null)
                return false;
            return client1.MacAddress.Equals(client2.MacAddress);
        }

        /// <summary>
        /// Same rule with frame IDs: unless the two references are the same, both must be set and
        /// equal.
        /// </summary>
        public static bool IsIdenticalFrameId(FENDABEXClient client1, FENDABEXClient client2) {
            if (client1 == client2)
                return true;

            if (client1.FrameId == null || client2.FrameId == null)
                return false;

            return client1.FrameId.Value == client2.FrameId.Value;
        }

        #region ICommunicationDevice members
        /// <summary>
        /// Resets error state, timeouts, working mode and cancel mode, and attaches a receive
        /// handler. It then starts the monitoring thread before marking the client connected.
        /// </summary>
        public override bool Connect() {
            // A client that is already connected returns true at once, without starting a second
            // monitoring thread.
            if (IsConnected) return true;

            ResetError();
            TimeoutErrorCount = 0;

            isActive = false;
            WorkingMode = Communications.WorkingMode.Idle;
            SetCancelMode(false);

            // Only an owned connection is opened. A failed open records ConnectionFailure with the
            // connection's message and returns false before monitoring starts or IsConnected is
            // set.
            if (Connection.Owner == this) {
                /** Own the connection: Open the connection. */
                if (!Connection.Open()) {
                    SetError(DeviceErrorCode.ConnectionFailure, Connection.ErrorMessage);
                    return false;
                }
                Connection.PacketReceived += ReceivedPacketHandler;
            }
            else if (Connection.Type == ConnectionType.Serial) {
                /** Operating in connection-sharing mode: Register only receiving-handler. */
                var server = Connection.Owner as SerialCommServer;
                // On a shared serial server this client registers ReceivedMessageHandler instead,
                // so messages from the server go straight to OnMessageReceived and the connection
                // itself is left as it is.
                server.MessageReceived += ReceivedMessageHandler;
            }

            StartStatusMonitoring();
            IsConnected = true;
            return true;
        }

        /// <summary>
        /// Detaches the receive handler first so no new replies are dispatched, then sets cancel
        /// mode and stops the monitoring thread. It closes only a connection this client owns, and
        /// clears the last request and any partial frame so the next Connect starts clean.
        /// </summary>
        public override void Disconnect() {
            if (Connection != null) {
                if (Connection.Owner == this) {
                    /** Own the connection: Close the connection. */
                    Connection.PacketReceived -= ReceivedPacketHandler;
                }
                else if (Connection.Type == ConnectionType.Serial) {
                    /** Operating in connection-sharing mode: Unregister only receiving-handler. */
                    var server = Connection.Owner as SerialCommServer;
                    server.MessageReceived -= ReceivedMessageHandler;
                }
            }

            SetCancelMode(true);
            // Join waits for the monitoring pass in progress, since the thread checks
            // shouldStopMonitoringThread only between passes.
            StopStatusMonitoring();
            if (Connection != null && Connection.Owner == this) {
                Connection.Close();
            }
            LastSentMessage = null;
            if (PacketPool != null) PacketPool.Empty();

            IsConnected = false;
        }
        #endregion

        /// <summary>
        /// Clearing IsIdentified on deactivation makes CheckIdentification call Identify again on a
        /// later monitoring pass. The routing and settings commands refuse to send while inactive.
        /// </summary>
        public void SetActive(bool isActive) {
            this.isActive = isActive;
            if (!IsActive) IsIdentified = false;
        }

        /// <summary>
        /// Reads the model ID and switches the profile to it. On failure HasModelID stays false, so
        /// CheckModelID retries after its throttle.
        /// </summary>
        public bool UpdateModelID(bool notify = true) {
            /** Take model ID. */
            byte modelId;
            if (!SendGetModelIdCommand(out modelId)) return false;
            
            /** Configure the model. */
            ConfigureModel(modelId);
            HasModelID = true;
            return true;
        }




        /// <summary>
        /// Reads the system info and stores state, frame ID, network settings, versions and fan
        /// state. It restores this unit's saved name and lock state, switches the profile to the
        /// reported model and rebuilds the output routing. It returns false, leaving IsIdentified
        /// unchanged, unless the unit reports BootingCompleted, though the fields above are already
        /// updated by then.
        /// </summary>
        public bool Identify(bool notify = true) {
            /** Identify the model. */
            FENDABEXSystemInfo info;
            if (!SendGetSysInfoCommand(out info)) return false;

            SysState = info.State;
            FrameId = info.FrameId;
            NetworkInfo = info.Network;
            firmwareVersion = info.FirmwareVersion;
            pldVersion = info.PldVersion;
            IsFanOn = info.IsFanOn;

            /** Restore client information. */
            int index;
            ApplicationSettings.ClientInfo clientInfo;
            // Settings are looked up by MAC address under the settings lock. A found entry is
            // removed and added back, so each MAC keeps one entry; an unknown MAC gets a new entry
            // with no name.
            lock (ApplicationSettings.Settings.ClientSettings.LockObj) {
                index = ApplicationSettings.Settings.ClientSettings.FindIndex(NetworkInfo.MacAddress);
                if (index >= 0) {
                    clientInfo = ApplicationSettings.Settings.ClientSettings.GetAt(index);
                    ApplicationSettings.Settings.ClientSettings.RemoveAt(index);
                }
                else {
                    clientInfo = new ApplicationSettings.ClientInfo();
                    clientInfo.MacAddress = info.Network.MacAddress.ToString();
                    clientInfo.Name = null;

                    Alias = GetDefaultClientName(FrameId.Value);
                }

                // An empty saved name falls back to the frame-based default, so frame ID 12 gives
                // "FENDABEX12".
                if (string.IsNullOrEmpty(clientInfo.Name)) {
                    Alias = GetDefaultClientName(FrameId.Value);
                }
                else {
                    Alias = clientInfo.Name;
                }

                IsLocked = clientInfo.IsLocked;
                ApplicationSettings.Settings.ClientSettings.Add(clientInfo);
            }

            /** Configure profile. */
            ConfigureModel(info.ModelId);

            /** Initialize video channels. */
            for (int i = 0; i < VideoChannels.Length; i++) {
                // Existing channel objects are reinitialised in place rather than replaced, so
                // references handed out earlier keep seeing this client's routing.
                if (VideoChannels[i] == null) {
                    VideoChannels[i] = new FENDABEXVideoChannels(Profile);
                }
                else {
                    VideoChannels[i].Initialize(Profile);
                }
                VideoChannels[i].ChannelId = i;

                // Outputs below NumOfChannels, plus the monitor output where supported, are marked
                // supported. With eight channels and a monitor output at ID 15, outputs 0 to 7 and
                // 15 are supported and 8 to 14 are not.
                if (i < Profile.NumOfChannels || (Profile.IsMonitorOutputSupported && i == Profile.MonitorOutChannelId)) {
                    VideoChannels[i].IsSupported = true;
                    // Any reported input at or above NumOfChannels is stored as
                    // DisconnectedInputChId.
                    if (info.Channels[i] < Profile.NumOfChannels) {
                        VideoChannels[i].InputChId = info.Channels[i];
                    }
                    else {
                        VideoChannels[i].InputChId = Profile.DisconnectedInputChId;
                    }
                }
                else {
                    VideoChannels[i].IsSupported = false;
                }
            }


            // Only a fully booted unit is marked identified; otherwise CheckIdentification tries
            // again after its throttle.
            if (SysState != SystemState.BootingCompleted) return false;

            IsIdentified = true;
            if (notify) OnIdentified(this);

            return true;
        }
        /// <summary>
        /// Refreshes fan state, network settings and routing from the system info. Routing changes
        /// are saved without their own event. One All event is raised whenever notification is on,
        /// whether or not anything changed.
        /// </summary>
        public bool UpdateSystemStatus(bool notifyChange = true) {
            FENDABEXSystemInfo info;
            if (!SendGetSysInfoCommand(out info)) return false;

            IsFanOn = info.IsFanOn;
            NetworkInfo = info.Network;
            SaveOutputChannelInfo(info.Channels, false);
            
            if (notifyChange)
                OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.All, null));
            return true;
        }

        
        /// <summary>
        /// Replaces NetworkInfo with the fresh reply and raises a Network event whenever
        /// notification is on, even if nothing changed.
        /// </summary>
        public bool UpdateNetworkSettingsStatus(bool notifyChange = true) {
            FENDABEXNetworkInfo settings = new FENDABEXNetworkInfo();
            if (!SendGetNetworkInfoCommand(ref settings)) return false;

            NetworkInfo = settings;

            if (notifyChange)
                OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.Network, settings));
            return true;
        }

        /// <summary>
        /// Compares state and signal type for each of the first NumOfChannels inputs and stops at
        /// the first difference. It stores the new array either way, but raises the Input event
        /// only when a difference was found.
        /// </summary>
        public bool UpdateInputSignalStatus(bool notifyChange = true) {
            FENDABEXSignalInfo[] info;
            bool hasChange = false;
            if (!SendGetInputSignalInfoCommand(out info)) return false;

            for (int i = 0; i < Profile.NumOfChannels; i++) {

                if (SignalInfo[i].State == info[i].State) {
                    if (SignalInfo[i].SignalType == info[i].SignalType) continue;
                }

                hasChange = true;
                break;
            }
            SignalInfo = info;
            if (hasChange) {
                if (notifyChange) {
                    // ArraySegment.Array returns the whole underlying array, so the event carries
                    // every entry of SignalInfo, not only the first NumOfChannels.
                    InputSignalSettingsChangedInfo data = new InputSignalSettingsChangedInfo(new ArraySegment<FENDABEXSignalInfo>(SignalInfo, 0, Profile.NumOfChannels).Array, Profile.VideoPortInfo);
                    OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.Input, data));
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the routing of every output and lets SaveOutputChannelInfo store it, raising an
        /// Output event if any supported output changed.
        /// </summary>
        public bool UpdateOutputChannelStatus(bool notifyChange = true) {
            byte[] info;
            if (!SendGetOutputChannelInfoCommand(out info)) return false;
            SaveOutputChannelInfo(info, notifyChange);
            return true;
        }

        /// <summary>
        /// Always returns true; a System event is raised only when the state actually flips.
        /// </summary>
        public bool UpdateReferenceSignalState(bool hasRefSignal, bool notifyChange = true) {
            bool hasChange = false;

            if (hasRefSignal != HasReferenceSignal) {
                hasChange = true;
                HasReferenceSignal = hasRefSignal;
            }

            if (notifyChange) {
                if (hasChange) OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.System, null));
            }
            return true;
        }

        /// <summary>
        /// Stores both flags together and raises one System event if either differs; always returns
        /// true.
        /// </summary>
        public bool UpdateFrontLockState(bool isFrontLockSupported, bool isOn, bool notifyChange = true) {
            bool hasChange = false;

            if (IsFrontLockSupported != isFrontLockSupported || IsFrontLockOn != isOn) {
                hasChange = true;
                IsFrontLockSupported = isFrontLockSupported;
                IsFrontLockOn = isOn;
            }

            if (notifyChange) {
                if (hasChange) OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.System, null));
            }
            return true;
        }

        /// <summary>
        /// The first reported value becomes DIPSwitchSelection and is also copied as
        /// outputFormats[0]. The OutputFormat event carries the fresh array and is raised on every
        /// successful call with notification on.
        /// </summary>
        public bool UpdateOutputSettings(bool notifyChange = true) {
            int[] info;
            if (!SendGetOutputFormatCommand(out info)) return false;

            DIPSwitchSelection = info[0];
            Array.Copy(info, 0, outputFormats, 0, 16);

            if (notifyChange) {
                OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.OutputFormat, info));
            }
            return true;
        }
        /// <summary>
        /// Routes one input to a set of outputs. The mask is cut to available outputs. An empty
        /// result returns false, as does an input that is neither a real channel nor
        /// DisconnectedInputChId. On success the Output flag is set so the next monitoring pass
        /// rereads the routing.
        /// </summary>
        public bool SetOutputChannel(ulong outputChFlag, int inputCh) {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;

            ulong availableOutChFlag = outputChFlag & Profile.AvailableOutChFlag;
            if (availableOutChFlag == 0uL) return false;
            if (inputCh != Profile.DisconnectedInputChId && inputCh >= Profile.NumOfChannels)
                return false;

            // Selecting every available output sends one SetAllChannel frame, while a partial set
            // sends SetChannel pairs. With AvailableOutChFlag 0x00FF, a request for 0x01FF is cut
            // to 0x00FF and takes the all-channel path; 0x0003 sends pairs for outputs 0 and 1.
            if (availableOutChFlag == Profile.AvailableOutChFlag) {

                byte[] channelArray = new byte[FENDABEXProfile.MaxChannels];
                for (int i = 0; i < channelArray.Length; i++) {
                    // The array is indexed by device output. Device outputs that map to a user
                    // channel get the new input, those that map to none are disconnected, and the
                    // monitor output keeps its present input.
                    if (i < Profile.NumOfActualDevChannels) {
                        int userChId = Profile.ConvertChIdDeviceToUser(i);
                        channelArray[i] = (byte)((userChId >= 0) ? inputCh : Profile.DisconnectedInputChId);
                    }
                    else if (Profile.IsMonitorOutputSupported && i == Profile.MonitorOutChannelId) {
                        channelArray[i] = (byte)VideoChannels[Profile.MonitorOutChannelId].InputChId;
                    }
                    else {
                        channelArray[i] = (byte)Profile.DisconnectedInputChId;
                    }
                }

                if (!SendSetAllChannelCommand(channelArray)) return false;
            }
            else {
                List<byte> outputArray = new List<byte>();
                // Only bits below NumOfChannels are scanned here; the monitor output bit is
                // checked on its own afterwards.
                for (int i = 0; i < profile.NumOfChannels; i++) {
                    if ((availableOutChFlag & 1uL << i) != 0) {
                        outputArray.Add((byte)i);
                    }
                }

                if (profile.IsMonitorOutputSupported && (availableOutChFlag & (1uL << profile.MonitorOutChannelId)) != 0) {
                    outputArray.Add((byte)profile.MonitorOutChannelId);
                }

                if (!SendSetChannelCommand(outputArray.ToArray(), (byte)inputCh)) return false;
            }

            // Flagging Output makes CheckStatus skip its status poll and reread the routing on the
            // next pass.
            statusChangedFlag |= StatusChangedFlag.Output;
            return true;
        }

        public bool SetFrontLockState(bool isOn) {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;
            if (!SendSetFrontLockStateCommand(isOn)) return false;

            // Misc makes the next CheckStatus poll status at once, past its one-second throttle,
            // so the new lock state is seen soon.
            statusChangedFlag |= StatusChangedFlag.Misc;
            return true;
        }

        /// <summary>
        /// Sends network settings, then server settings, then rereads the network info. It stops at
        /// the first failure, so an earlier step may already have taken effect on the unit.
        /// </summary>
        public bool SetNetworkSettings(FENDABEXNetworkInfo settings) {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;
            if (!SendSetNetworkSettingsCommand(settings)) return false;
            if (!SendSetServerSettingsCommand(settings)) return false;
            if (!UpdateNetworkSettingsStatus(true)) return false;
            return true;
        }

        /// <summary>
        /// Sends the monitor channel and fan state with the factory-default byte off, then rereads
        /// system status so properties and listeners see the result.
        /// </summary>
        public bool SetSystemSettings(byte monitorCh, bool isFanOn) {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;
            if (!SendSetSystemSettingsCommand(monitorCh, isFanOn, false)) return false;
            if (!UpdateSystemStatus(true)) return false;
            return true;
        }

        /// <summary>
        /// Sends the value already held in OutputFormats[channel]. That property returns this same
        /// array, so callers set the entry there first. channel must be a valid index, and no reply
        /// is awaited.
        /// </summary>
        public bool SetOutputFormatSettings(int channel) {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;
            if (!SendSetOutputFormatCommand(channel, outputFormats[channel])) return false;
            return true;
        }

        /// <summary>
        /// Uses the system settings command with the factory-default byte set, monitor channel 0
        /// and fan off, then rereads the system status.
        /// </summary>
        public bool DoFactoryDefault() {
            if (!IsIdentified || !isActive || !CanCommunicate) return false;
            if (!SendSetSystemSettingsCommand(0, false, true)) return false;
            if (!UpdateSystemStatus(true)) return false;
            return true;
        }

        /// <summary>
        /// errorMessage stays "Failed" when the preconditions fail and becomes "Client not
        /// responding." when no reply arrives. Otherwise it holds the translated text for any code
        /// other than Success.
        /// </summary>
        public bool StartFirmwareUpdate(out string errorMessage) {
            errorMessage = "Failed";
            if (!IsIdentified || !isActive || !CanCommunicate) return false;

            byte errorCode;

            if (!SendStartUpdateCommand(SoftwareUpdateTarget.Firmware, out errorCode)) {
                errorMessage = "Client not responding.";
                return false;
            }
            if (errorCode != FENDABEXUpdateErrorCode.Success) {
                errorMessage = TranslateUpdateErrorCode(errorCode);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same flow as StartFirmwareUpdate with the PLD target, which puts 2 instead of 1 in byte
        /// 5 of the update request.
        /// </summary>
        public bool StartPldUpdate(out string errorMessage) {
            errorMessage = "Failed";
            if (!IsIdentified || !isActive || !CanCommunicate) return false;

            byte errorCode;

            if (!SendStartUpdateCommand(SoftwareUpdateTarget.PLD, out errorCode)) {
                errorMessage = "Client not responding.";
                return false;
            }
            if (errorCode != FENDABEXUpdateErrorCode.Success) {
                errorMessage = TranslateUpdateErrorCode(errorCode);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Only records disposal before the base cleanup; the connection and monitoring thread are
        /// stopped by Disconnect.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (!disposed) {
                disposed = true;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Running the selection setters again re-applies their limits to the new profile. Output
        /// bits the new model lacks are dropped, and an input at or above its NumOfChannels becomes
        /// -1.
        /// </summary>
        private void ConfigureModel(byte modelId) {
            ModelId = modelId;
            Profile = FENDABEXProfileManager.Instance.GetProfile(modelId);
            ModelName = Profile.ModelName;
            SelectedOutChFlag = selectedOutChFlag;
            SelectedInputCh = selectedInputCh;
        }

        /// <summary>
        /// Reads only outputs marked supported, whose entries Identify creates, so this must not
        /// run before Identify. Values at or above NumOfChannels are stored as
        /// DisconnectedInputChId, and one Output event covers all changes.
        /// </summary>
        private void SaveOutputChannelInfo(byte[] channels, bool notifyChange = true) {
            bool hasChange = false;
            for (int i = 0; i < FENDABEXProfile.MaxOutputs; i++) {
                if (VideoChannels[i].IsSupported) {
                    int ch;
                    if (channels[i] < Profile.NumOfChannels) {
                        ch = channels[i];
                    }
                    else {
                        ch = Profile.DisconnectedInputChId;
                    }
                    if (ch != VideoChannels[i].InputChId) {
                        VideoChannels[i].InputChId = ch;
                        hasChange = true;
                    }
                }
            }
            if (notifyChange) {
                if (hasChange) OnSettingsChanged(this, new ClientSettingsChangedEventArgs(ClientSettingsChangedEventArgs.Settings.Output, null));
            }
        }


        /// <summary>
        /// Copying the delegate to a local keeps a concurrent unsubscribe from emptying it between
        /// the null check and the call.
        /// </summary>
        private void OnIdentified(object sender) {
            var handler = Identified;
            if (handler != null) handler(sender);
        }
        private void OnDeviceIdChanged(object sender) {
            var handler = DeviceIdChanged;
            if (handler != null) handler(sender);
        }
        private void OnCommunicationErrorDetected(object sender) {
            var handler = CommunicationErrorDetected;
            if (handler != null) handler(sender);
        }
        private void OnSettingsChanged(object sender, ClientSettingsChangedEventArgs e) {
            var handler = SettingsChanged;
            if (handler != null) handler(sender, e);
        }



        /// <summary>
        /// In connection-sharing mode byte 3 carries the real frame ID; this reads FrameId.Value
        /// and so throws if FrameId is still null. Otherwise 0xff is sent.
        /// </summary>
        private byte SendFrameIdValue { get { return IsConnectionSharingMode ? FrameId.Value : (byte)0xff; } }
        #endregion

        #region Static methods
        /// <summary>
        /// Sums every byte but the last, which is the checksum slot.
        /// </summary>
        public static byte CalcCheckSum(Packet packet) {
            return CalcCheckSum(packet, 0, packet.DataLength - 1);
        }
        /// <summary>
        /// Returns the low byte of the two's complement of the sum, so all bytes including the
        /// checksum add up to 0 mod 256. For 06 40 01 FF 10 the sum is 342, with low byte 0x56, and
        /// the checksum is 0xAA; 342 + 170 = 512.
        /// </summary>
        public static byte CalcCheckSum(Packet packet, int startIndex, int length) {
            ulong checkSum = 0;
            for (int i = 0; i < length; i++) {
                checkSum += packet[startIndex + i];
            }
            checkSum ^= ulong.MaxValue;
            checkSum += 1;
            return (byte)checkSum;
        }

        /// <summary>
        /// Feeds one received byte into the pool. Frame layout: [0] total length, [1] the group
        /// ID 64, [2] message ID, [3] frame ID, [4] command or ack code, then payload, and the
        /// checksum as the last byte. Returns false when the byte was discarded and the pool
        /// emptied, true otherwise. IsValid is set once a whole frame passes its checksum.
        /// </summary>
        public static bool ParsePacket(PacketPool packetPool, byte data) {
            // A full pool, or a first byte outside 6 to 64, empties the pool and reports the byte
            // as discarded.
            if (packetPool.IsFull || (packetPool.CurrentPosition == 0 && (data < MinReceiveMessageSize || data > MaxReceiveMessageSize))) {
                packetPool.Empty();
                return false;
            }
            /** If data[1] is not 64, discard error frames. */
            if (packetPool.CurrentPosition == 1 && data != FENDABEXCommandGroupId) {
                // When byte 1 is not 0x40 the held length byte is dropped. If the new byte could
                // itself be a length, it starts a new frame: 0x30 followed by 0x07 leaves 0x07 at
                // position 0.
                packetPool.Empty();
                if (data < MinReceiveMessageSize || data > MaxReceiveMessageSize) return false;
            }

            packetPool.Push(data);
            /** Acquired one whole packet. */
            if (packetPool.DataLength == packetPool[0]) {
                /** If checksum value is wrong, discard packet.*/
                if (CalcCheckSum(packetPool) != packetPool[packetPool.DataLength - 1]) {
                    // A failed checksum drops the whole frame; a match sets IsValid so the frame
                    // can be dispatched.
                    packetPool.Empty();
                    return false;
                }
                /** If received packet is valid, keep it and try to dispatch. */
                packetPool.IsValid = true;
            }
            return true;
        }
        /// <summary>
        /// Codes other than the two known ones come back as text with the number, so 7 gives
        /// "Failed. Error code 7".
        /// </summary>
        public static string TranslateUpdateErrorCode(byte result) {
            switch (result) {
                case FENDABEXUpdateErrorCode.Success:
                    return "Success";
                case FENDABEXUpdateErrorCode.NoUpdateFile:
                    return "File does not exist.";

                default:
                    return string.Format("Failed. Error code {0}", result);
            }
        }
        #endregion


        #region FENDABEX control commands
        #region Commands to FENDABEX
        /// <summary>
        /// Six-byte query. The lock keeps each request and its reply paired on a shared connection,
        /// since reply handlers compare against LastSentMessage. On a reply,
        /// OnGetSysInfoReplyReceived leaves the parsed info in Param.
        /// </summary>
        public bool SendGetSysInfoCommand(out FENDABEXSystemInfo sysInfo) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetSysInfoReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetSysInfo;
                request[5] = CalcCheckSum(request);

                // The third argument is the response timeout, as SendGetStatusCommand passes its
                // responseTimeout there. The second argument is true exactly on the requests that
                // set a ReplyHandler.
                if (!SendMessage(request, true, 80, 0)) {
                    sysInfo = null;
                    return false;
                }

                sysInfo = request.Param as FENDABEXSystemInfo;
                return true;
            }
        }

        public bool SendGetModelIdCommand(out byte modelId) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetModelIdReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetModelId;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, 80, 0)) {
                    modelId = 0;
                    return false;
                }

                // Unboxes the byte that OnGetModelIdReplyReceived stored in Param.
                modelId = (byte)request.Param;
                return true;
            }
        }

        public bool SendGetMacAddressCommand(out PhysicalAddress macAddress) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetMacAddressReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetMacAddress;
                request[5] = CalcCheckSum(request);

                // MAC and network queries wait 200 instead of the 80 used by most other queries.
                if (!SendMessage(request, true, 200, 0)) {
                    macAddress = null;
                    return false;
                }
                macAddress = request.Param as PhysicalAddress;
                return true;
            }
        }

        public bool SendGetStatusCommand(ref FENDABEXSystemStateInfo sysStateInfo) {
            // Default timeout of 80, the same as the other short queries.
            return SendGetStatusCommand(ref sysStateInfo, 80);
        }

        public bool SendGetStatusCommand(ref FENDABEXSystemStateInfo sysStateInfo, int responseTimeout) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetStatusReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetStatus;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, responseTimeout, 0)) {
                    return false;
                }
                // sysStateInfo is left untouched when no reply arrives.
                sysStateInfo = (FENDABEXSystemStateInfo)request.Param;
                return true;
            }
        }

        public bool SendGetInputSignalInfoCommand(out FENDABEXSignalInfo[] signalInfos) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetInputSignalInfoReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetInputSignalInfo;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, 80, 0)) {
                    signalInfos = null;
                    return false;
                }
                signalInfos = request.Param as FENDABEXSignalInfo[];
                return true;
            }
        }

        public bool SendGetOutputChannelInfoCommand(out byte[] channels) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetOutputChannelInfoReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetOutputChannelInfo;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, 80, 0)) {
                    channels = null;
                    return false;
                }
                channels = request.Param as byte[];
                return true;
            }
        }

        public bool SendGetNetworkInfoCommand(ref FENDABEXNetworkInfo networkInfo) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetNetworkInfoReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetNetworkInfo;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, 200, 0)) {
                    return false;
                }

                // networkInfo keeps its old value when no reply arrives.
                networkInfo = (FENDABEXNetworkInfo)request.Param;
                return true;
            }
        }

        /// <summary>
        /// Routes all outputs at once. channelInfo holds one user input ID per output and must have
        /// exactly FENDABEXProfile.MaxChannels entries. Each value is converted to a device ID; the
        /// array index is not. No reply handler is attached.
        /// </summary>
        public bool SendSetAllChannelCommand(byte[] channelInfo) {
            lock (Connection.LockObj) {
                // The frame length is 6 + MaxChannels: five header bytes, one byte per output, and
                // the checksum.
                if (channelInfo.Length != FENDABEXProfile.MaxChannels) {
                    throw new ArgumentException(string.Format("Info array should have {0} entries.", FENDABEXProfile.MaxChannels), "channelInfo");
                }

                SendPacket request = new SendPacket(6 + channelInfo.Length);

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetAllChannel;
                for (int i = 0; i < channelInfo.Length; i++) {
                    request.Buffer[5 + i] = (byte)Profile.ConvertChIdUserToDevice(channelInfo[i]);
                }
                request[request.DataLength - 1] = CalcCheckSum(request);

                return SendMessage(request, false, 100, 0);
            }
        }


        /// <summary>
        /// After the header the frame holds output and input pairs, each converted to a device ID,
        /// so its length is 6 + 2n. Outputs {0, 2} with input 5 give 10 bytes, with the pairs in
        /// bytes 5 to 8 and the checksum in byte 9.
        /// </summary>
        public bool SendSetChannelCommand(byte[] outChannels, byte inChannel) {
            lock (Connection.LockObj) {
                if (outChannels.Length > FENDABEXProfile.MaxChannels) {
                    throw new ArgumentException("Invalid channel info array format.");
                }

                SendPacket request = new SendPacket(6 + outChannels.Length * 2);

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetChannel;

                int position = 5;
                int inChVal = Profile.ConvertChIdUserToDevice(inChannel);
                for (int i = 0; i < outChannels.Length; i++) {
                    request.Buffer[position++] = (byte)Profile.ConvertChIdUserToDevice(outChannels[i]);
                    request.Buffer[position++] = (byte)inChVal;
                }

                request[request.DataLength - 1] = CalcCheckSum(request);

                return SendMessage(request, false, 100, 0);
            }
        }

        /// <summary>
        /// Same layout with one input per output. The arrays must be equal in length and no longer
        /// than MaxChannels, otherwise ArgumentException is thrown.
        /// </summary>
        public bool SendSetChannelCommand(byte[] outChannels, byte[] inChannels) {
            lock (Connection.LockObj) {
                if (outChannels.Length != inChannels.Length || outChannels.Length > FENDABEXProfile.MaxChannels) {
                    throw new ArgumentException("Invalid channel info array format.");
                }

                SendPacket request = new SendPacket(6 + outChannels.Length * 2);

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetChannel;

                int position = 5;
                for (int i = 0; i < outChannels.Length; i++) {
                    request.Buffer[position++] = (byte)Profile.ConvertChIdUserToDevice(outChannels[i]);
                    request.Buffer[position++] = (byte)Profile.ConvertChIdUserToDevice(inChannels[i]);
                }
                request[request.DataLength - 1] = CalcCheckSum(request);

                return SendMessage(request, false, 100, 0);
            }
        }

        /// <summary>
        /// Twelve-byte frame with the monitor channel, fan flag and factory-default flag in bytes 5
        /// to 7. The monitor byte is 0 when the profile has no monitor output.
        /// </summary>
        public bool SendSetSystemSettingsCommand(byte monitorCh, bool fanOn, bool factoryDefault) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 6);
                request.ReplyHandler = DefaultReplyMessageHandler;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetSystemSettings;
                request[5] = (byte)(Profile.IsMonitorOutputSupported ? Profile.ConvertChIdUserToDevice(monitorCh) : 0);
                request[6] = (byte)(fanOn ? 1 : 0);
                request[7] = (byte)(factoryDefault ? 1 : 0);
                request[request.DataLength - 1] = CalcCheckSum(request);


                return SendMessage(request, true, 500, 0);
            }
        }

        /// <summary>
        /// Seven-byte frame with the lock state, 1 or 0, in byte 5.
        /// </summary>
        public bool SendSetFrontLockStateCommand(bool isOn) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 1);
                request.ReplyHandler = DefaultReplyMessageHandler;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetFrontLockState;
                request[5] = (byte)(isOn ? 1 : 0);
                request[request.DataLength - 1] = CalcCheckSum(request);


                return SendMessage(request, true, 500, 0);
            }
        }



        /// <summary>
        /// Nineteen-byte frame: DHCP flag in byte 5, then IP, gateway and subnet mask in bytes 6 to
        /// 17. Each must be an IPv4 address so that its four bytes fit.
        /// </summary>
        public bool SendSetNetworkSettingsCommand(FENDABEXNetworkInfo settings) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 13);
                request.ReplyHandler = DefaultReplyMessageHandler;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetNetworkSettings;
                request[5] = (byte)(settings.AddressMode == IPAddressMode.DHCP ? 1 : 0);
                settings.IP.GetAddressBytes().CopyTo(request.Buffer, 6);
                settings.GatewayIP.GetAddressBytes().CopyTo(request.Buffer, 6 + 4);
                settings.SubnetMask.GetAddressBytes().CopyTo(request.Buffer, 6 + 8);
                request[request.DataLength - 1] = CalcCheckSum(request);


                return SendMessage(request, true, 500, 0);
            }
        }

        /// <summary>
        /// Twelve-byte frame with the server port big-endian in bytes 5 and 6, so port 5000
        /// (0x1388) gives 0x13 and 0x88. The server IPv4 address follows in bytes 7 to 10.
        /// </summary>
        public bool SendSetServerSettingsCommand(FENDABEXNetworkInfo settings) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 6);
                request.ReplyHandler = DefaultReplyMessageHandler;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetServerSettings;
                request[5] = (byte)(settings.ServerPort >> 8);
                request[6] = (byte)(settings.ServerPort);
                settings.ServerIP.GetAddressBytes().CopyTo(request.Buffer, 7);
                request[request.DataLength - 1] = CalcCheckSum(request);

                return SendMessage(request, true, 500, 0);
            }
        }

        /// <summary>
        /// Byte 5 picks the target, 2 for PLD and 1 otherwise. Byte 6 is 0 here and 1 in
        /// SendStartUpdateCommand. OnUpdateReplyReceived turns the reply into an UpdateInfo.
        /// </summary>
        public bool SendGetUpdateFileVersionCommand(SoftwareUpdateTarget target, ref UpdateInfo info) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 3);
                request.ReplyHandler = OnUpdateReplyReceived;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.Update;
                request[5] = (byte)(target == SoftwareUpdateTarget.PLD ? 2 : 1);
                request[6] = 0;
                request[request.DataLength - 1] = CalcCheckSum(request);

                if (!SendMessage(request, true, 500, 0))
                    return false;

                info = (UpdateInfo)request.Param;
                return true;
            }
        }

        /// <summary>
        /// Same request with byte 6 set to 1 and a shorter wait. result is the error code from the
        /// reply, or 0 when none arrived.
        /// </summary>
        public bool SendStartUpdateCommand(SoftwareUpdateTarget target, out byte result) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 3);
                request.ReplyHandler = OnUpdateReplyReceived;

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.Update;
                request[5] = (byte)(target == SoftwareUpdateTarget.PLD ? 2 : 1);
                request[6] = 1;
                request[request.DataLength - 1] = CalcCheckSum(request);

                if (!SendMessage(request, true, 100, 0)) {
                    result = 0;
                    return false;
                }

                result = ((UpdateInfo)request.Param).errorCode;
                return true;
            }
        }

        /// <summary>
        /// Copies the first 16 entries of the reply handler's byte array into ints.
        /// </summary>
        public bool SendGetOutputFormatCommand(out int[] outputFormats) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6);
                request.ReplyHandler = OnGetOutputFormatReplyReceived;
                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.GetOutputFormat;
                request[5] = CalcCheckSum(request);

                if (!SendMessage(request, true, 80, 0)) {
                    outputFormats = null;
                    return false;
                }

                outputFormats = new int[16];
                var response = request.Param as byte[];
                for (int i = 0; i < 16; i++) outputFormats[i] = response[i];

                return true;
            }
        }
        /// <summary>
        /// Eight-byte frame with the device output in byte 5 and the format index in byte 6; no
        /// reply handler is set.
        /// </summary>
        public bool SendSetOutputFormatCommand(int channel, int indexFormat) {
            lock (Connection.LockObj) {
                SendPacket request = new SendPacket(6 + 2);

                request[0] = (byte)request.DataLength;
                request[1] = FENDABEXCommandGroupId;
                request[2] = (byte)commHelper.NextMessageId;
                request[3] = SendFrameIdValue;
                request[4] = (byte)ControlCommands.SetOutputFormat;
                request[5] = (byte)Profile.ConvertChIdUserToDevice(channel);
                request[6] = (byte)indexFormat;

                request[request.DataLength - 1] = CalcCheckSum(request);

                return SendMessage(request, false, 100, 0);
            }

        }
        #endregion

        #region FENDABEX message handling methods
        /// <summary>
        /// With FrameId known, any message for another frame returns false. With no request
        /// pending, only a message for this frame returns true. A reply whose message ID differs
        /// from the pending request, or one for a request without a handler, returns true without
        /// parsing; otherwise the handler decides. Take frame 3 waiting on message ID 0x21: byte 3
        /// = 5 gives false, and byte 3 = 3 with byte 2 = 0x20 gives true, unparsed.
        /// </summary>
        public bool OnMessageReceived(Packet message) {
            lock (CommLock) {
                if (FrameId != null && message[3] != FrameId) return false;
                var sendPacket = LastSentMessage as SendPacket;
                if (sendPacket == null) return FrameId != null && (message[3] == FrameId);
                if (message[2] != LastSentMessage[2] || sendPacket.ReplyHandler == null) return true;
                return sendPacket.ReplyHandler(message);
            }
        }

        /// <summary>
        /// The base class's byte-parsing hook, pointed at ParsePacket with this client's pool.
        /// </summary>
        protected override bool PacketParser(byte data) {
            return ParsePacket(PacketPool, data);
        }

        protected override bool ReceivedMessageHandler(Packet message) {
            return OnMessageReceived(message);
        }

        /// <summary>
        /// Accepts only six-byte replies with the request's group ID and this frame ID. Anything
        /// but AckCode in byte 4 is recorded as GeneralFailure, yet the waiting sender is still
        /// woken.
        /// </summary>
        private bool DefaultReplyMessageHandler(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            if (packet.DataLength != 6 || packet[1] != LastSentMessage[1] || packet[3] != FrameId.Value)
                return false;

            if (packet[4] != AckCode) {
                SetError(DeviceErrorCode.GeneralFailure, "NACK");
            }

            ResponseWaitEvent.Set();

            return true;
        }



        /// <summary>
        /// Does not check byte 3, so it can read a reply before FrameId is known; this is how
        /// Identify learns the frame ID. From byte 5 the layout is state, fan, PLD version,
        /// firmware major and minor, routing, monitor routing, DHCP flag, IP, gateway, mask, MAC,
        /// port, server IP and model ID. For ProtocolVer 1 that is 10 + 14 + 1 + 1 + 12 + 6 + 2 + 4
        /// + 1 = 51 bytes, plus the checksum: 52 = 6 + 46.
        /// </summary>
        private bool OnGetSysInfoReplyReceived(object data) {
            Packet packet = data as Packet;

            int baseSize;
            int imageSize;

            // Parsing follows the profile in force when the reply arrives. In the monitoring loop
            // CheckModelID runs before CheckIdentification, so the model's profile is normally set
            // by then.
            if (Profile.ProtocolVer <= 1) {
                baseSize = 46;
                imageSize = 14;
            }
            else {
                baseSize = 48;
                imageSize = 16;
            }

            if (packet.DataLength < 6 + baseSize ||
                packet[1] != LastSentMessage[1] ||
                packet[4] != LastSentMessage[4])
                return false;

            var sysInfo = new FENDABEXSystemInfo();
            sysInfo.FrameId = packet[3];

            int position = 5;

            // An undefined state byte gives a null State, which Identify treats as not booted.
            if (Enum.IsDefined(typeof(SystemState), (int)packet[position])) {
                sysInfo.State = (SystemState)packet[position];
            }
            else {
                sysInfo.State = null;
            }
            position++;

            sysInfo.IsFanOn = packet[position++] == 1;
            sysInfo.PldVersion = new Version(0, packet[position++], 0, 0);
            sysInfo.FirmwareVersion = new Version(packet[position++], packet[position++], 0, 0);
            // Outputs the reply does not cover stay disconnected.
            for (int i = 0; i < FENDABEXProfile.MaxChannels; i++) {
                sysInfo.Channels[i] = (byte)Profile.DisconnectedInputChId;
            }
            // Entries come in device order. The entry index is converted to a user output and the
            // value to a user input, and device outputs that map to no user channel are skipped.
            for (int i = 0; i < imageSize; i++) {
                if (i >= Profile.NumOfActualDevChannels) break;

                int index = Profile.ConvertChIdDeviceToUser(i);
                if (index >= 0) {
                    sysInfo.Channels[index] = (byte)Profile.ConvertChIdDeviceToUser(packet[position + i]);
                }
            }
            position += imageSize;

            if (Profile.IsMonitorOutputSupported) {
                sysInfo.Channels[profile.MonitorOutChannelId] = (byte)Profile.ConvertChIdDeviceToUser(packet[position]);
            }
            position += 1;

            var networkInfo = new FENDABEXNetworkInfo();
            networkInfo.AddressMode = (packet[position++] == 1) ? IPAddressMode.DHCP : IPAddressMode.Static;
            networkInfo.IP = new IPAddress(packet.Buffer.Skip(position).Take(4).ToArray());
            position += 4;
            networkInfo.GatewayIP = new IPAddress(packet.Buffer.Skip(position).Take(4).ToArray());
            position += 4;
            networkInfo.SubnetMask = new IPAddress(packet.Buffer.Skip(position).Take(4).ToArray());
            position += 4;
            networkInfo.MacAddress = new PhysicalAddress(packet.Buffer.Skip(position).Take(6).ToArray());
            position += 6;
            // The port is big-endian: bytes 0x13 and 0x88 give 5000.
            networkInfo.ServerPort = (packet[position] << 8) | packet[position + 1];
            position += 2;
            networkInfo.ServerIP = new IPAddress(packet.Buffer.Skip(position).Take(4).ToArray());
            position += 4;
            sysInfo.Network = networkInfo;
            sysInfo.ModelId = packet[position++];


            (LastSentMessage as SendPacket).Param = sysInfo;
            ResponseWaitEvent.Set();

            return true;
        }

        /// <summary>
        /// Like the system info reply, this has no frame ID check. Byte 5 is the model ID, stored
        /// boxed.
        /// </summary>
        private bool OnGetModelIdReplyReceived(object data) {
            Packet packet = data as Packet;

            if (packet.DataLength < 6 + 1 ||
                packet[1] != LastSentMessage[1] ||
                packet[4] != LastSentMessage[4])
                return false;

            (LastSentMessage as SendPacket).Param = packet[5];
            ResponseWaitEvent.Set();

            return true;
        }

        /// <summary>
        /// Bytes 5 to 10 hold the six-byte MAC address.
        /// </summary>
        private bool OnGetMacAddressReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;
            if (packet.DataLength < 6 + 6 ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;

            (LastSentMessage as SendPacket).Param = new PhysicalAddress(packet.Buffer.Skip(5).Take(6).ToArray());
            ResponseWaitEvent.Set();
            return true;
        }

        /// <summary>
        /// Byte 5 is the state, with undefined values giving null. Bytes 6 and 7 are raw bit fields
        /// that CheckStatus decodes.
        /// </summary>
        private bool OnGetStatusReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            if (packet.DataLength < 6 + 3 ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;

            FENDABEXSystemStateInfo stateInfo = new FENDABEXSystemStateInfo();

            if (Enum.IsDefined(typeof(SystemState), (int)packet[5])) {
                stateInfo.State = (SystemState)packet[5];
            }
            else {
                stateInfo.State = null;
            }
            stateInfo.AdditionalData = packet[6];
            stateInfo.AdditionalData2 = packet[7];

            (LastSentMessage as SendPacket).Param = stateInfo;
            ResponseWaitEvent.Set();
            return true;
        }

        private bool OnGetInputSignalInfoReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            int baseSize;
            int infoSize;
            int sdiSize;

            // Entry counts depend on ProtocolVer. Version 1 has 14 signal bytes and 8 HDCP bytes,
            // version 2 has 16 and none, other versions up to 3 have 10 and 10, and later versions
            // have 16 and 16.
            if (Profile.ProtocolVer <= 3) {
                baseSize = 6 + 16;
                if (Profile.ProtocolVer == 1) {
                    infoSize = 14;
                    sdiSize = 8;
                }
                else if (Profile.ProtocolVer == 2) {
                    infoSize = 16;
                    sdiSize = 0;
                }
                else {
                    infoSize = 10;
                    sdiSize = 10;
                }
            }
            else {
                baseSize = 16 * 2;
                infoSize = 16;
                sdiSize = 16;
            }

            if (packet.DataLength < 6 + baseSize ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;



            var signalInfos = new FENDABEXSignalInfo[FENDABEXProfile.MaxChannels];
            // Only device inputs below the smaller of NumOfActualDevChannels and infoSize are
            // read; the rest stay NoSignal.
            int length = Math.Min(Profile.NumOfActualDevChannels, infoSize);

            for (int i = 0; i < FENDABEXProfile.MaxChannels; i++) {
                signalInfos[i].State = VideoSignalState.NoSignal;
                signalInfos[i].SignalType = null;
            }

            for (int i = 0; i < length; i++) {
                var chId = Profile.ConvertChIdDeviceToUser(i);

                if (chId >= 0) {
                    var signalByte = packet[5 + i];
                    if (signalByte == 255) {
                        signalInfos[chId].State = VideoSignalState.NoSignal;
                        signalInfos[chId].SignalType = null;
                    }
                    else {
                        signalInfos[chId].State = VideoSignalState.HasSignal;
                        if (Enum.IsDefined(typeof(VideoSignalType), signalByte)) {
                            signalInfos[chId].SignalType = (VideoSignalType)signalByte;
                        }
                        else {
                            // Unknown signals are treated as 3G.
                            signalInfos[chId].SignalType = VideoSignalType.HD3G;
                        }

                    }

                    var videoPortType = Profile.VideoPortInfo[chId];
                    // HDCP bytes follow the signal bytes and skip the SDI inputs: with infoSize 10
                    // and 4 SDI channels, device input 6 reads byte 5 + 10 + 6 - 4 = 17. Only HDMI
                    // ports are checked, and only when the protocol has HDCP bytes.
                    if (videoPortType == VideoPortType.HDMI && sdiSize != 0) {
                        // IsHdcpOn is ORed into the state, so an input can be HasSignal and
                        // IsHdcpOn at once.
                        if (packet[5 + infoSize + i - Profile.NumOfSDIChannels] == 1) signalInfos[chId].State |= VideoSignalState.IsHdcpOn;
                    }
                }
            }

            (LastSentMessage as SendPacket).Param = signalInfos;
            ResponseWaitEvent.Set();


            return true;
        }

        private bool OnGetOutputChannelInfoReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            // Protocol version 1 or lower reports 15 outputs; later versions report 16.
            int infoSize = (Profile.ProtocolVer <= 1) ? 15 : 16;
            if (packet.DataLength < 6 + infoSize ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;

            int position = 5;
            var channels = new byte[FENDABEXProfile.MaxChannels];

            for (int i = 0; i < FENDABEXProfile.MaxChannels; i++) {
                channels[i] = (byte)Profile.DisconnectedInputChId;
            }

            // Real device outputs are converted to user IDs. Past them only the monitor output
            // slot is read, and it is stored at its own index.
            for (int i = 0; i < infoSize; i++) {
                if (i < Profile.NumOfActualDevChannels) {
                    var chId = Profile.ConvertChIdDeviceToUser(i);
                    if (chId >= 0) {
                        channels[chId] = (byte)Profile.ConvertChIdDeviceToUser(packet[position]);
                    }
                }
                else if (Profile.IsMonitorOutputSupported && i == Profile.MonitorOutChannelId) {
                    channels[i] = (byte)Profile.ConvertChIdDeviceToUser(packet[position]);
                }
                position++;
            }


            (LastSentMessage as SendPacket).Param = channels;
            ResponseWaitEvent.Set();

            return true;
        }

        private bool OnGetNetworkInfoReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            // Fixed layout: DHCP flag in byte 5, IP in 6 to 9, gateway in 10 to 13, mask in 14 to
            // 17, MAC in 18 to 23, big-endian port in 24 and 25, server IP in 26 to 29 and
            // checksum in 30, hence at least 31 bytes.
            if (packet.DataLength < 31 ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;

            var networkInfo = new FENDABEXNetworkInfo();

            networkInfo.AddressMode = (packet[5] == 1) ? IPAddressMode.DHCP : IPAddressMode.Static;
            networkInfo.IP = new IPAddress(packet.Buffer.Skip(6).Take(4).ToArray());
            networkInfo.GatewayIP = new IPAddress(packet.Buffer.Skip(10).Take(4).ToArray());
            networkInfo.SubnetMask = new IPAddress(packet.Buffer.Skip(14).Take(4).ToArray());
            networkInfo.MacAddress = new PhysicalAddress(packet.Buffer.Skip(18).Take(6).ToArray());
            networkInfo.ServerIP = new IPAddress(packet.Buffer.Skip(26).Take(4).ToArray());
            networkInfo.ServerPort = (packet[24] << 8) | packet[25];

            (LastSentMessage as SendPacket).Param = networkInfo;
            ResponseWaitEvent.Set();

            return true;
        }

        private bool OnUpdateReplyReceived(object data) {
            Packet packet = data as Packet;

            if (FrameId == null) return false;

            if (packet.DataLength < 6 + 3 ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4]) {
                return false;
            }

            var info = new UpdateInfo();
            info.errorCode = packet[5];
            if (info.errorCode == FENDABEXUpdateErrorCode.Success) {
                // The request's byte 5 tells the target. A PLD version has only a minor number,
                // from byte 6, while a firmware version takes major and minor from bytes 6 and 7.
                // NoUpdateFile gives a null version, and other codes leave version unset.
                if (LastSentMessage[5] == 2) {
                    info.version = new Version(0, packet[6], 0, 0);
                }
                else {
                    info.version = new Version(packet[6], packet[7], 0, 0);
                }
            }
            else if (info.errorCode == FENDABEXUpdateErrorCode.NoUpdateFile) {
                info.version = null;
            }

            (LastSentMessage as SendPacket).Param = info;

            ResponseWaitEvent.Set();

            return true;
        }

        private bool OnGetOutputFormatReplyReceived(object data) {
            Packet packet = data as Packet;
            if (FrameId == null) return false;

            int infoSize = 16;
            if (packet.DataLength < 6 + infoSize ||
                packet[1] != LastSentMessage[1] ||
                packet[3] != FrameId.Value ||
                packet[4] != LastSentMessage[4])
                return false;

            // Values pass through the same device-to-user conversion as channel IDs, and slots the
            // reply does not cover hold DisconnectedInputChId.
            var outputFormats = new byte[FENDABEXProfile.MaxOutputs];
            int length = Math.Min(Profile.NumOfActualDevChannels, infoSize);
            for (int i = 0; i < FENDABEXProfile.MaxOutputs; i++) {
                outputFormats[i] = (byte)Profile.DisconnectedInputChId;
            }
            for (int i = 0; i < length; i++) {
                var chId = Profile.ConvertChIdDeviceToUser(i);

                if (chId >= 0) {
                    outputFormats[chId] = (byte)Profile.ConvertChIdDeviceToUser(packet[5 + i]);
                }
            }
            (LastSentMessage as SendPacket).Param = outputFormats;
            ResponseWaitEvent.Set();

            return true;
        }
        #endregion

        #region FENDABEX status monitoring methods
        /// <summary>
        /// Timestamps are reset to MinValue so the first pass checks everything at once. The stop
        /// flag is cleared before Start so the new thread does not exit immediately.
        /// </summary>
        public void StartStatusMonitoring() {
            lastIdentificationCheckTime = DateTime.MinValue;
            lastStateCheckTime = DateTime.MinValue;
            statusChangedFlag = StatusChangedFlag.NoChange;
            outputFormatSettingCheckTime = DateTime.MinValue;

            monitoringThread = new Thread(new ThreadStart(StatusMonitoringProc));
            shouldStopMonitoringThread = false;
            monitoringThread.Start();
        }

        /// <summary>
        /// Blocks until the current pass ends. Calling it from the monitoring thread, such as from
        /// an event handler raised there, would make the thread join itself and never return.
        /// </summary>
        public void StopStatusMonitoring() {
            if (monitoringThread == null) return;

            if (!monitoringThread.IsAlive) {
                monitoringThread = null;
                return;
            }

            shouldStopMonitoringThread = true;
            monitoringThread.Join();
            monitoringThread = null;
        }

        
        private void StatusMonitoringProc() {
            bool isErrorDetected = false;
            while (!shouldStopMonitoringThread) {

                // Each pass waits up to 300 on WaitEvent and runs its checks only on timeout, so a
                // signal skips a pass. Nothing is checked while the helper reports an update in
                // progress.
                WaitResult waitResult = WaitForEvent(WaitEvent, 300);
                if (waitResult == WaitResult.Timeout) {

                    if (!commHelper.IsUpdating) {

                        // CommunicationErrorDetected fires once per outage, when an identified
                        // unit stops communicating or the connection drops. It does not fire again
                        // until CanCommunicate is true.
                        if (!isErrorDetected) {
                            if ((IsIdentified && !CanCommunicate) || !Connection.IsConnected) {
                                OnCommunicationErrorDetected(this);
                                isErrorDetected = true;
                            }
                        }
                        else {
                            // If device is responding, reset the error.
                            if (CanCommunicate) isErrorDetected = false;
                        }

                        // Each Check returns true when it has nothing to do or is throttled, so
                        // the chain goes on; a false ends the pass. Status and output formats are
                        // read only for an active, identified unit while the helper is not busy.
                        if (!Connection.IsConnected || !CheckModelID() || !CheckIdentification() || !CheckDeviceID() || commHelper.IsBusy || !IsActive || !IsIdentified || !CheckStatus()) continue;
                        if (Profile.IsOutputFormatProgrammable) CheckOutputSettings();
                    }
                }
            }
        }

        private bool CheckModelID() {
            if (HasModelID) return true;
            // Retries at most once a second while communication works and every five seconds
            // otherwise. The finally stamps the time even when the call fails or throws.
            if ((DateTime.Now - lastIdentificationCheckTime).TotalMilliseconds < (CanCommunicate ? 1000 : 5000)) return true;
            try {
                if (!UpdateModelID()) return false;
            }
            finally {
                lastIdentificationCheckTime = DateTime.Now;
            }
            return true;
        }

        private bool CheckIdentification() {
            if (IsIdentified) return true;
            if ((DateTime.Now - lastIdentificationCheckTime).TotalMilliseconds < (CanCommunicate ? 1000 : 5000)) return true;
            try {
                if (!Identify()) return false;
                // Replaces any pending flags with Input, so the next CheckStatus fetches signal
                // info right away instead of waiting for the status to report a change.
                statusChangedFlag = StatusChangedFlag.Input;
            }
            finally {
                lastIdentificationCheckTime = DateTime.Now;
            }
            return true;
        }

        private bool CheckDeviceID() {
            var timeElapsed = (DateTime.Now - lastIdentificationCheckTime);
            // Runs only in connection-sharing mode or while busy: every second when busy and every
            // ten seconds otherwise. Outside sharing mode the MAC is fetched but not compared.
            if (IsConnectionSharingMode || IsBusy) {
                if (timeElapsed.TotalMilliseconds < (IsBusy ? 1000 : 10000)) return true;

                bool isDeviceChanged = false;
                try {
                    PhysicalAddress macAddress;

                    if (!SendGetMacAddressCommand(out macAddress)) return false;
                    // A different MAC on this frame raises DeviceIdChanged and ends the pass.
                    if (IsConnectionSharingMode && !macAddress.Equals(NetworkInfo.MacAddress)) {
                        OnDeviceIdChanged(this);
                        lastIdentificationCheckTime = DateTime.MinValue;
                        isDeviceChanged = true;
                        return false;
                    }
                }
                finally {
                    // A different unit keeps the MinValue reset, so the next pass checks at once.
                    if (!isDeviceChanged) lastIdentificationCheckTime = DateTime.Now;
                }
            }
            return true;
        }

        /// <summary>
        /// Polls status when Misc is set or nothing is pending, at most once a second unless Misc
        /// is set; a non-booted state ends the check. Pending flags then drive the detail reads.
        /// Each flag is cleared only when its read succeeds, so a failed read is retried on the
        /// next pass without a new status poll.
        /// </summary>
        private bool CheckStatus() {
            bool isMiscChanged = (statusChangedFlag & StatusChangedFlag.Misc) == StatusChangedFlag.Misc;
            if (isMiscChanged || statusChangedFlag == StatusChangedFlag.NoChange) {
                if (!isMiscChanged) {
                    if ((DateTime.Now - lastStateCheckTime).TotalMilliseconds < 1000) return true;
                }

                try {
                    FENDABEXSystemStateInfo info = new FENDABEXSystemStateInfo();
                    if (!SendGetStatusCommand(ref info)) return false;

                    /** If client is not in normal mode, stop checking. */
                    if (!info.State.HasValue || info.State != SystemState.BootingCompleted) {
                        return false;
                    }

                    statusChangedFlag = StatusChangedFlag.NoChange;

                    // AdditionalData bits 0x01, 0x02 and 0x04 mark network, input and output
                    // changes.
                    if ((info.AdditionalData & 0x01) != 0) statusChangedFlag |= StatusChangedFlag.IP;
                    if ((info.AdditionalData & 0x02) != 0) statusChangedFlag |= StatusChangedFlag.Input;
                    if ((info.AdditionalData & 0x04) != 0) statusChangedFlag |= StatusChangedFlag.Output;

                    UpdateReferenceSignalState((info.AdditionalData2 & 0x02) != 0);
                    // AdditionalData2 bit 0x02 is the reference signal. Nonzero bits 0x0C mean
                    // front lock is supported, and bit 0x08 means it is on. So 0x0A gives a
                    // reference signal with lock supported and on, and 0x04 gives lock supported
                    // but off.
                    byte frontLockState = (byte)(info.AdditionalData2 & 0x0c);
                    UpdateFrontLockState(frontLockState != 0x00, (frontLockState & 0x08) != 0x00);

                    if (statusChangedFlag == StatusChangedFlag.NoChange) return true;
                }
                finally {
                    lastStateCheckTime = DateTime.Now;
                }
            }
            try {
                if ((statusChangedFlag & StatusChangedFlag.IP) == StatusChangedFlag.IP) {
                    if (!UpdateNetworkSettingsStatus()) return false;
                    statusChangedFlag &= ~StatusChangedFlag.IP;
                }
                if ((statusChangedFlag & StatusChangedFlag.Input) == StatusChangedFlag.Input) {
                    if (!UpdateInputSignalStatus()) return false;
                    statusChangedFlag &= ~StatusChangedFlag.Input;
                }
                if ((statusChangedFlag & StatusChangedFlag.Output) == StatusChangedFlag.Output) {
                    if (!UpdateOutputChannelStatus()) return false;
                    statusChangedFlag &= ~StatusChangedFlag.Output;
                }
            }
            finally {
                lastStateCheckTime = DateTime.Now;
            }

            return true;
        }


        /// <summary>
        /// Rereads output formats at most once a second. Since UpdateOutputSettings notifies by
        /// default, an OutputFormat event follows each successful read.
        /// </summary>
        private bool CheckOutputSettings() {
            if ((DateTime.Now - outputFormatSettingCheckTime).TotalMilliseconds < 1000) return true;

            try {
                if (!UpdateOutputSettings()) return false;
            }
            finally {
                outputFormatSettingCheckTime = DateTime.Now;
            }
            return true;
        }
        #endregion
        #endregion
    }
}
