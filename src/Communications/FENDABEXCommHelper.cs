/*
 * Hands out rolling message IDs and tracks a WorkingMode for each client, answering whether any
 * client is busy, updating or in system setup. The parameterless constructor makes one slot that
 * all clients share. Otherwise slots are indexed by the client's FrameId.
 */
namespace Communications
{
    public class FENDABEXCommHelper
    {
        public const byte MinMessageId = 0x00;
        public const byte MaxMessageId = 0xFF;

        public FENDABEXCommHelper()
        {
            WorkingModeList = new WorkingMode[1];
        }

        public FENDABEXCommHelper(int numOfClients)
        {
            WorkingModeList = new WorkingMode[numOfClients];
        }

        /// <summary>
        /// Starts at 0 and stays within MinMessageId..MaxMessageId through NextMessageId.
        /// </summary>
        ulong messageId;

        WorkingMode[] WorkingModeList;

        /// <summary>
        /// Returns the current ID and then advances it, wrapping from 0xFF to 0x00. Successive
        /// reads give 0, 1, …, 255, 0, 1.
        /// </summary>
        public ulong NextMessageId
        {
            get
            {
                ulong tempMessageId = messageId;

                if (messageId == MaxMessageId)
                    messageId = MinMessageId;
                else
                    messageId++;

                return tempMessageId;
            }
        }

        public bool IsBusy
        {
            get
            {
                foreach (WorkingMode mode in WorkingModeList)
                {
                    if (mode != WorkingMode.Idle)
                        return true;
                }

                return false;
            }
        }

        public bool IsUpdating
        {
            get
            {
                foreach (WorkingMode mode in WorkingModeList)
                {
                    if (mode == WorkingMode.Update)
                        return true;
                }

                return false;
            }
        }

        public bool IsSystemSetting
        {
            get
            {
                foreach (WorkingMode mode in WorkingModeList)
                {
                    if (mode == WorkingMode.SystemSetup)
                        return true;
                }

                return false;
            }
        }

        public void SetWorkingMode(FENDABEXClient client, WorkingMode mode)
        {
            // A single-slot list ignores the client. With more slots, FrameId.Value must be below
            // the length given to the constructor, or the index is out of range.
            if (WorkingModeList.Length == 1)
                WorkingModeList[0] = mode;
            else
                WorkingModeList[client.FrameId.Value] = mode;
        }

        public WorkingMode GetWorkingMode(FENDABEXClient client)
        {
            if (WorkingModeList.Length == 1)
                return WorkingModeList[0];
            else
                return WorkingModeList[client.FrameId.Value];
        }
    }
}
