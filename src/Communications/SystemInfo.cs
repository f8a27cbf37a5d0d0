using System;

namespace Communications {
    public struct UpdateInfo {
        public byte errorCode;
        public Version version;

        /// <summary>
        /// Only Minor is shown, as two upper-case hex digits, and Major is ignored. For example,
        /// Minor 10 gives "0A".
        /// </summary>
        public static string PldVersionToString(Version version) {
            return string.Format("{0:X2}", version.Minor);
        }

        public static string FirmwareVersionToString(Version version) {
            return string.Format("{0}.{1}", version.Major, version.Minor);
        }
    }
    
    public class FENDABEXSystemInfo {

        #region Properties
        public FENDABEXSystemInfo() {
            // Channels always has MaxOutputs entries. The private setter stops the array being replaced,
            // but its elements can still be written.
            Channels = new byte[FENDABEXProfile.MaxOutputs];
        }

        public byte FrameId { get; set; }

        /// <summary>
        /// This field can be used to identify exact hardware
        /// </summary>
        public byte ModelId { get; set; }

        public Nullable<SystemState> State { get; set; }

        public Version FirmwareVersion { get; set; }
        public Version PldVersion { get; set; }

        public bool IsFanOn { get; set; }

        public FENDABEXNetworkInfo Network { get; set; }

        public byte[] Channels { get; private set; }
        #endregion
    }
}
