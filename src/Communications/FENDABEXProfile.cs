using System;
using System.Collections.Generic;
using System.Linq;

namespace Communications
{
    /// <summary>
    /// Profile of FENDABEX device which is communicated via serial port.
    /// </summary>
    public sealed class FENDABEXProfile
    {
        public const int MaxChannels = 16;
        /// <summary>
        /// One slot more than MaxChannels, sized for videoPortInfo; Initialize writes only indexes
        /// below MaxChannels plus the monitor CH ID.
        /// </summary>
        public const int MaxOutputs = MaxChannels + 1;

        #region Member Variables

        private int modelId;
        private string modelName;

        /// <summary>
        /// Indexed by CH ID. Slots at or past NumOfChannels stay null, except the monitor output CH
        /// ID, which Initialize sets to SDI.
        /// </summary>
        private VideoPortType?[] videoPortInfo = new VideoPortType?[MaxOutputs];
        private int numOfSDIChannels;
        private int numOfHDMIChannels;

        /// <summary>
        /// CH ID of disconnected input for the device. (protocol version 1: 15, otherwise: 31)
        /// </summary>
        private int disconnectedInputChId;


        /// <summary>
        /// CH ID of monitor output for the device. (-1 if not supported)
        /// </summary>
        private int monitorOutChannelId = -1;
        /// <summary>
        /// Bit i set means CH ID i (output ch i+1) is available. Initialize only ORs bits in, so it
        /// relies on this field starting at zero.
        /// </summary>
        private ulong availableOutChFlag;

        /// <summary>
        /// Maps user CH ID to device CH ID. It stays empty for models whose user and device
        /// numbering match, and then both conversion methods return their input unchanged.
        /// </summary>
        private Dictionary<int, int> chIdRouteTable = new Dictionary<int, int>();
        /// <summary>
        /// Can exceed NumOfChannels when the route table skips device channels, e.g. 4 user
        /// channels spread over 8 device channels.
        /// </summary>
        private int numOfActualDevChannels;

        private bool isFanExist;
        private bool isPldUpdateSupported;
        private bool isReferenceSignalSupported;
        private bool isOutputFormatProgrammable;

        /// <summary>
        /// Bidirectional Serial Protocol version.
        /// </summary>
        private ushort protocolVer;

        #endregion


        /// <summary>
        /// Initialize a new instance of FENDABEXProfile class without a model.
        /// </summary>
        public FENDABEXProfile()
        {
        }

        /// <summary>
        /// Initialize a new instance of FENDABEXProfile class with FENDABEX model ID.
        /// </summary>
        /// <param name="modelId">FENDABEX model ID</param>
        public FENDABEXProfile(int modelId)
        {
            Initialize(modelId);
        }

        #region Properties


        /// <summary>
        /// Gets the device model ID.
        /// </summary>
        public int ModelId { get { return modelId; } }

        /// <summary>
        /// Gets the device model name.
        /// </summary>
        public string ModelName { get { return modelName; } }

        /// <summary>
        /// Gets the protocol version.
        /// </summary>
        public UInt16 ProtocolVer { get { return protocolVer; } }
        
        /// <summary>
        /// Gets the number of output channels that have SDI port.
        /// </summary>
        public int NumOfSDIChannels { get { return numOfSDIChannels; } }

        /// <summary>
        /// Gets the number of output channels that have HDMI port.
        /// </summary>
        public int NumOfHDMIChannels { get { return numOfHDMIChannels; } }
        
        /// <summary>
        /// Gets a value indicating whether monitor output is supported.
        /// </summary>
        public bool IsMonitorOutputSupported { get { return monitorOutChannelId >= 0; } }

        /// <summary>
        /// Gets CH ID of disconnected input for the device. - this is device level CH ID 
        /// </summary>
        public int DisconnectedInputChId { get { return disconnectedInputChId; } }

        /// <summary>
        /// Gets the monitor output CH ID.
        /// </summary>
        public int MonitorOutChannelId { get { return monitorOutChannelId; } }

        /// <summary>
        /// Gets the available output channel flag.
        /// </summary>
        /// <example>
        /// 0xAD94 (read as binary format, an output channel is available if the corresponding bit is set to 1.)
        /// 1010 1101 1001 0100 == output ch 1, 3, 4, 6, 7, 8, 11, 12, 14, 16 are available.
        /// </example>
        public ulong AvailableOutChFlag { get { return availableOutChFlag; } }


        /// <summary>
        /// Gets the total number of input channels.
        /// </summary>
        public int NumOfChannels { get { return numOfSDIChannels + numOfHDMIChannels; } }

        /// <summary>
        /// number of actual channels in the model in FENDABEX interface - differs from up to 2.
        /// </summary>
        public int NumOfActualDevChannels
        {
            get { return numOfActualDevChannels; }
        }

        /// <summary>
        /// Gets the total number of output channels, which includes dedicated monitor output.
        /// </summary>
        public int NumOfOutputs { get { return NumOfChannels + (IsMonitorOutputSupported ? 1 : 0); } }

        /// <summary>
        /// Gets a value indicating whether HDMI is supported.
        /// If at least one channel has HDMI port, returns true.
        /// </summary>
        public bool IsHDMISupported { get { return numOfHDMIChannels > 0; } }

        /// <summary>
        /// Gets video port types for each input channel.
        /// </summary>
        public VideoPortType?[] VideoPortInfo { get { return videoPortInfo; } }


        public bool IsFanExist
        {
            get { return isFanExist; }
        }
        public bool IsPldUpdateSupported
        {
            get { return isPldUpdateSupported; }
        }
        public bool IsReferenceSignalSupported
        {
            get { return isReferenceSignalSupported; }
        }
        public bool IsOutputFormatProgrammable
        {
            get { return isOutputFormatProgrammable; }
        }

        #endregion
        

        /// <summary>
        /// Maps a user CH ID to a device CH ID. The disconnected-input and monitor IDs pass through
        /// unchanged, as does every ID when the route table is empty. An unmapped ID gives -1.
        /// Example for FENDABEX-HD404M: 3 -&gt; 6, 15 -&gt; 15, 5 -&gt; -1.
        /// </summary>
        public int ConvertChIdUserToDevice(int userChId)
        {
            if (chIdRouteTable.Count == 0 || userChId == disconnectedInputChId || (IsMonitorOutputSupported && userChId == monitorOutChannelId))
            {
                return userChId;
            }
            int devChId;
            if (!chIdRouteTable.TryGetValue(userChId, out devChId))
            {
                devChId = -1;
            }
            return devChId;
        }

        /// <summary>
        /// Inverse of ConvertChIdUserToDevice, found by a linear search of the table values. The
        /// tables here have distinct values, so First() picks the only match. Example for
        /// FENDABEX-HD404M: 4 -&gt; 2, and the odd device ID 3 -&gt; -1.
        /// </summary>
        public int ConvertChIdDeviceToUser(int devChId)
        {
            if(chIdRouteTable.Count == 0 || devChId == disconnectedInputChId || (IsMonitorOutputSupported && devChId == monitorOutChannelId))
            {
                return devChId;
            }
            var matches = chIdRouteTable.Where(x => x.Value == devChId);
            if (matches.Count() == 0)
            {
                return -1;
            }
            return matches.First().Key;
        }

        /// <summary>
        /// Called only from the constructor, once per instance; the OR into availableOutChFlag
        /// below depends on that.
        /// </summary>
        private void Initialize(int modelId)
        {
            this.modelId = modelId;
            chIdRouteTable.Clear();

            switch (ModelId)
            {
                case 1: // FENDABEX-HD8866SM
                    modelName = "FENDABEX-HD8866SM";
                    protocolVer = 1;
                    numOfSDIChannels = 8;
                    numOfHDMIChannels = 6;
                    monitorOutChannelId = 14;
                    // NumOfChannels is derived from the two counts, so in every case this
                    // assignment has to follow them.
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 2: // FENDABEX-HD8844SM
                    modelName = "FENDABEX-HD8844SM";
                    protocolVer = 1;
                    numOfSDIChannels = 8;
                    numOfHDMIChannels = 4;
                    monitorOutChannelId = 14;
                    numOfActualDevChannels = NumOfChannels;
                    this.isPldUpdateSupported = true;
                    this.isFanExist = true;                    
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 3: // FENDABEX-HD8822SM
                    modelName = "FENDABEX-HD8822SM";
                    protocolVer = 1;
                    numOfSDIChannels = 8;
                    numOfHDMIChannels = 2;
                    monitorOutChannelId = 14;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 4: // FENDABEX-HD808S
                    modelName = "FENDABEX-HD808S";
                    protocolVer = 1;
                    numOfSDIChannels = 8;
                    numOfHDMIChannels = 0;
                    monitorOutChannelId = 14;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 5: // FENDABEX-HD808M
                    modelName = "FENDABEX-HD808M";
                    protocolVer = 1;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 8;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                
                case 6: // FENDABEX-HD1616S
                    modelName = "FENDABEX-HD1616S";
                    protocolVer = 2;
                    numOfSDIChannels = MaxChannels;
                    numOfHDMIChannels = 0;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = true;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                case 7: // FENDABEX-HD0808S
                    modelName = "FENDABEX-HD0808S";
                    protocolVer = 2;
                    numOfSDIChannels = 8;
                    numOfHDMIChannels = 0;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = true;
                    this.isOutputFormatProgrammable = false;                    
                    break;

                case 8: // FENDABEX-HD1010M
                    modelName = "FENDABEX-HD1010M";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 10;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                case 9: // FENDABEX-HD808M-C
                    modelName = "FENDABEX-HD808M-C";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 8;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                case 10: // FENDABEX-HD808M-D
                    modelName = "FENDABEX-HD808M-D";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 8;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 11: // FENDABEX-HD808M-SE
                    modelName = "FENDABEX-HD808M-SE";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 8;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = true;
                    this.isPldUpdateSupported = true;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = true;
                    break;

                case 12: // FENDABEX-HD1616M
                    modelName = "FENDABEX-HD1616M";
                    protocolVer = 4;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = MaxChannels;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
                case 13: // FENDABEX-HD808ME
                    modelName = "FENDABEX-HD808ME";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 8;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;

                case 14: // FENDABEX-HD404M
                    modelName = "FENDABEX-HD404M";
                    protocolVer = 1;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 4;
                    monitorOutChannelId = -1;
                    // Four user channels sit on the even device channels 0, 2, 4 and 6 of an
                    // 8-channel device interface.
                    numOfActualDevChannels = 8;
                    chIdRouteTable.Add(0, 0);
                    chIdRouteTable.Add(1, 2);
                    chIdRouteTable.Add(2, 4);
                    chIdRouteTable.Add(3, 6);
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                case 15: // FENDABEX-HD404ME
                    modelName = "FENDABEX-HD404ME";
                    protocolVer = 3;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = 4;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = 8;
                    chIdRouteTable.Add(0, 0);
                    chIdRouteTable.Add(1, 2);
                    chIdRouteTable.Add(2, 4);
                    chIdRouteTable.Add(3, 6);
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;                    
                    break;
                default:
                    // Unknown IDs fall back to 16 HDMI channels on protocol 2. D2 pads to two
                    // digits, so ID 0 is named "Unknown00".
                    modelName = string.Format("Unknown{0:D2}", modelId);
                    protocolVer = 2;
                    numOfSDIChannels = 0;
                    numOfHDMIChannels = MaxChannels;
                    monitorOutChannelId = -1;
                    numOfActualDevChannels = NumOfChannels;
                    this.isFanExist = false;
                    this.isPldUpdateSupported = false;
                    this.isReferenceSignalSupported = false;
                    this.isOutputFormatProgrammable = false;
                    break;
            }

            // Depends on protocolVer, so it runs after the switch: version 1 gives 15, every later
            // version gives 31.
            disconnectedInputChId = (protocolVer == 1) ? 15 : 31;

            // Channels below NumOfSDIChannels are SDI and the rest HDMI; with no SDI channels all
            // of them are HDMI. Example FENDABEX-HD8866SM: 0-7 SDI, 8-13 HDMI, 14 monitor (set below),
            // 15 null.
            for (int i = 0; i < FENDABEXProfile.MaxChannels; i++)
            {
                if (i >= NumOfChannels)
                {
                    videoPortInfo[i] = null;
                    continue;
                }

                if(NumOfSDIChannels != 0)
                {
                    videoPortInfo[i] = (i < this.NumOfSDIChannels) ? VideoPortType.SDI : VideoPortType.HDMI;
                }
                else
                {
                    videoPortInfo[i] = (i < this.NumOfHDMIChannels) ? VideoPortType.HDMI : VideoPortType.SDI;
                }                
            }
            // Runs after the loop so it replaces the null the loop gave the monitor slot.
            // monitorOutChannelId must stay below MaxOutputs.
            if (IsMonitorOutputSupported)
            {
                videoPortInfo[MonitorOutChannelId] = VideoPortType.SDI;
            }

            // Sets bits 0 to NumOfChannels-1, counted in user CH IDs. Example: 14 channels give
            // 0x3FFF, and monitor CH ID 14 then makes it 0x7FFF. FENDABEX-HD808S gives 0xFF, then
            // 0x40FF; the 404 models give 0xF.
            for (int i = 0; i < NumOfChannels; i++)
            {
                availableOutChFlag |= ((ulong)1 << i);
            }

            if (IsMonitorOutputSupported && availableOutChFlag != 0)
            {
                availableOutChFlag |= ((ulong)1 << monitorOutChannelId);
            }

        }
    }
}
