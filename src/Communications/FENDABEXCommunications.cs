/*
 * Declares the shared vocabulary for talking to a device: error codes, working modes, system
 * states, address modes, update options, video port and signal kinds, plus plain structs that
 * group network, state and signal readings. There is no logic beyond constructors and property
 * storage. ClientSettingsChangedEventArgs tells listeners which group of settings changed and
 * carries an untyped payload. InputSignalSettingsChangedInfo is one such payload shape, pairing
 * per-channel signal readings with per-channel port types.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;

namespace Communications
{
    public enum DeviceType
    {
        RoutingSwitcher
    }

    public enum DeviceErrorCode
    {
        /// <summary>
        /// Each member carries readable text through DescriptionAttribute, which is read by
        /// reflection rather than by the enum value itself.
        /// </summary>
        [Description("Success")]
        Success = 0,

        [Description("Connection failed")]
        ConnectionFailure,

        [Description("Communication failure")]
        CommunicationFailure,

        [Description("Canceled")]
        Canceled,

        [Description("General failure")]
        GeneralFailure
    }

    public enum WorkingMode
    {
        Idle = 0,
        SystemSetup = 1,
        Update = 2
    }

    public enum SystemState
    {
        Booting = 0,
        BootingCompleted,
        FWUpdate,
        PLDUpdateStarted,
        PLDUpdate,
        PLDUpdateEnded,
        EDIDCopy,
        /// <summary>
        /// SystemFailure is set apart at 0xFF, so the byte values from 7 up to 0xFE name no member.
        /// </summary>
        SystemFailure = 0xFF
    }

    public enum IPAddressMode
    {
        Static=0,
        DHCP
    }

    public struct FENDABEXNetworkInfo
    {
        public IPAddressMode AddressMode;
        public IPAddress IP;
        public IPAddress GatewayIP;
        public IPAddress SubnetMask;
        public PhysicalAddress MacAddress;

        public IPAddress ServerIP;
        public int ServerPort;
    }

    public struct FENDABEXSystemStateInfo
    {
        /// <summary>
        /// Nullable, so a reading can hold no state at all while the two extra data bytes are still
        /// set.
        /// </summary>
        public SystemState? State;
        public byte AdditionalData;
        public byte AdditionalData2;
    }

    public struct FENDABEXSignalInfo
    {
        public VideoSignalState State;
        public VideoSignalType? SignalType;
    }

    public enum SoftwareUpdateMode
    {
        USB = 0,
        Network
    }

    public enum SoftwareUpdateTarget
    {
        Firmware = 0,
        PLD
    }

    public enum VideoPortType
    {
        SDI = 0,
        HDMI
    }

    /// <summary>
    /// Flags values combine bitwise, so 0x03 means HasSignal | IsHdcpOn, and NoSignal is the zero
    /// value with no bits set.
    /// </summary>
    [Flags]
    public enum VideoSignalState : byte
    {
        NoSignal = 0,
        HasSignal = 0x01,
        IsHdcpOn = 0x02
    }

    public enum VideoSignalType : byte
    {
        SD = 0,
        ED480P,
        HD,
        HD3G,
        Unknown
    }

    /// <summary>
    /// Error codes of the update reply. Other values are shown by number.
    /// </summary>
    public static class FENDABEXUpdateErrorCode
    {
        /// <summary>
        /// Plain byte constants rather than an enum, so a reply byte compares directly with no
        /// cast.
        /// </summary>
        public const byte Success = 0;
        public const byte NoUpdateFile = 1;
    }

    public class ClientSettingsChangedEventArgs : EventArgs
    {
        public enum Settings
        {
            All,
            Input,
            Output,
            Network,
            System,
            OutputFormat
        }

        /// <summary>
        /// Both values are set only here; the private setters keep them fixed for the event's
        /// lifetime.
        /// </summary>
        public ClientSettingsChangedEventArgs(Settings changedSettings, object data)
        {
            ChangedSettings = changedSettings;
            Data = data;
        }

        public Settings ChangedSettings { get; private set; }

        /// <summary>
        /// Typed as object, so a receiver must cast it to whatever type the sender chose for this
        /// change.
        /// </summary>
        public object Data { get; private set; }
    }

    /// <summary>
    /// Both arrays are indexed by user input CH ID.
    /// </summary>
    public class InputSignalSettingsChangedInfo
    {
        /// <summary>
        /// Keeps references to the given arrays rather than copies, so later writes to them show
        /// through these properties.
        /// </summary>
        public InputSignalSettingsChangedInfo(FENDABEXSignalInfo[] signalInfos, VideoPortType?[] portInfo)
        {
            SignalInfos = signalInfos;
            PortInfo = portInfo;
        }

        public FENDABEXSignalInfo[] SignalInfos { get; private set; }

        /// <summary>
        /// Elements are nullable, so a channel can have no known port type.
        /// </summary>
        public VideoPortType?[] PortInfo { get; private set; }
    }
}
