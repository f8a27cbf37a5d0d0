// Stand-in for a FENDABEX routing switcher, for running and testing CydeVik without the hardware.
// It is not the device's software: it was written from the program's own client code
// (src/Communications/FENDABEXClient.cs and FENDABEXProfile.cs), which is the only description of
// the protocol it follows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Communications;

namespace FendabexDevice
{
    /// <summary>
    /// One routing switcher in network mode. It connects as a TCP client to the program's server,
    /// keeps its own state (routing, fan, front lock, network and server settings, output formats,
    /// versions, system state, input signals) and answers each request frame from that state.
    /// </summary>
    /// <remarks>
    /// Frames both ways: [0] total length (6..64), [1] 64, [2] message ID, [3] frame ID, [4]
    /// command, payload, and a checksum byte that makes the byte sum of the frame 0 modulo 256.
    /// A reply carries the request's message ID, the device's own frame ID and the request's
    /// command, or the ack or nack code in a 6-byte frame.
    /// </remarks>
    public sealed class StandInDevice : IDisposable
    {
        #region Protocol constants

        public const int MinFrameLength = 6;
        public const int MaxFrameLength = 64;
        public const byte FrameMark = 64;

        /// <summary>
        /// Frame ID the program sends over TCP, meaning "whichever device is on this link".
        /// </summary>
        public const byte AnyFrameId = 0xff;

        public const byte AckCode = 0x0c;
        public const byte NackCode = 0x0b;

        private enum Command : byte
        {
            SetAllChannel = 0x01,
            SetChannel = 0x02,
            SetSystemSettings = 0x03,
            Update = 0x04,
            SetNetworkSettings = 0x05,
            SetServerSettings = 0x06,
            SetFrontLockState = 0x07,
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

        // SystemState values.
        public const byte StateBooting = 0;
        public const byte StateBootingCompleted = 1;
        public const byte StateFWUpdate = 2;
        public const byte StatePldUpdateStarted = 3;
        public const byte StatePldUpdate = 4;
        public const byte StatePldUpdateEnded = 5;

        // AdditionalData bits of the status reply while the device is idle.
        private const byte NetworkChangedBit = 0x01;
        private const byte InputsChangedBit = 0x02;
        private const byte OutputsChangedBit = 0x04;

        // AdditionalData2 bits of the status reply.
        private const byte ReferenceSignalBit = 0x02;
        private const byte FrontLockSupportedBit = 0x04;
        private const byte FrontLockOnBit = 0x08;

        // Error codes of the update reply. 2 is this stand-in's own "an update is already running".
        private const byte UpdateSuccess = 0;
        private const byte UpdateNoFile = 1;
        private const byte UpdateBusy = 2;

        private const byte UpdateTargetFirmware = 1;
        private const byte UpdateTargetPld = 2;

        private const byte NoSignal = 255;
        private const int Channels = 16;

        #endregion

        #region Fields

        private readonly DeviceOptions options;
        private readonly object syncRoot = new object();

        // What the model sets (protocol version, SDI inputs, monitor output), taken from the
        // program's own profile of it, as a unit is built.
        private readonly FENDABEXProfile profile;

        // Set while it is stopped: the run loop then ends and connects no more.
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(true);

        private volatile TcpClient tcpClient;
        private Thread runThread;
        private volatile bool isConnected;

        // Device state, guarded by syncRoot.
        private readonly byte[] routing = new byte[Channels];
        private bool isFanOn;
        private bool isFrontLockOn;
        private bool isDhcp;
        private byte[] ip;
        private byte[] gateway;
        private byte[] subnetMask;
        private byte[] serverIp;
        private int serverPort;
        private readonly byte[] outputFormats = new byte[Channels];
        private Version firmware = new Version(1, 0);
        private byte pld = 0x10;
        private byte state = StateBootingCompleted;
        private byte updatePercent;
        private int factoryDefaults;
        private byte changedBits;
        private bool hasReferenceSignal;
        private readonly byte?[] signals = new byte?[Channels];
        private readonly bool[] hdcp = new bool[Channels];

        // The running update: its target (0 when none), the time since its start and the timer
        // that ends it.
        private byte updateTarget;
        private readonly Stopwatch updateClock = new Stopwatch();
        private Timer updateTimer;

        #endregion

        #region Constructor

        public StandInDevice(DeviceOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }
            if (options.Mac == null || options.Mac.Length != 6)
            {
                throw new ArgumentException("Mac must have 6 bytes.", "options");
            }
            if (options.UpdateMilliseconds < 0)
            {
                throw new ArgumentException("UpdateMilliseconds is out of range.", "options");
            }
            if (options.UpdateFirmware != null && (options.UpdateFirmware.Major > 255 || options.UpdateFirmware.Minor > 255))
            {
                throw new ArgumentException("UpdateFirmware must have a major and minor of 0..255.", "options");
            }
            this.options = options;
            profile = new FENDABEXProfile(options.ModelId);

            SetDefaultSettings();
            changedBits = 0;
            isFanOn = true;
            isDhcp = false;
            ip = new byte[] { 192, 0, 2, 10 };
            gateway = new byte[] { 192, 0, 2, 1 };
            subnetMask = new byte[] { 255, 255, 255, 0 };
            IPAddress hostAddress;
            if (IPAddress.TryParse(options.Host, out hostAddress) && hostAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                serverIp = hostAddress.GetAddressBytes();
            }
            else
            {
                serverIp = new byte[] { 127, 0, 0, 1 };
            }
            serverPort = options.Port;
            hasReferenceSignal = options.ReferenceSignal;

            if (options.Signals != null)
            {
                foreach (KeyValuePair<int, byte> signal in options.Signals)
                {
                    CheckInput(signal.Key);
                    signals[signal.Key] = (signal.Value == NoSignal) ? (byte?)null : signal.Value;
                }
            }
            if (options.HdcpInputs != null)
            {
                foreach (int input in options.HdcpInputs)
                {
                    CheckInput(input);
                    hdcp[input] = true;
                }
            }
        }

        #endregion

        #region Channel numbering by protocol version

        /// <summary>
        /// Device inputs and outputs, not counting the monitor output: 14 for protocol 1, else 16.
        /// </summary>
        private int DeviceChannels
        {
            get { return profile.ProtocolVer == 1 ? 14 : Channels; }
        }

        /// <summary>
        /// Input ID that leaves an output unrouted: 15 for protocol 1, else 31.
        /// </summary>
        private byte DisconnectedInput
        {
            get { return (byte)profile.DisconnectedInputChId; }
        }

        /// <summary>
        /// Device output of the monitor output: 14 on the models that have one, else none (-1).
        /// </summary>
        private int MonitorOutput
        {
            get { return profile.MonitorOutChannelId; }
        }

        private bool IsValidInput(int input)
        {
            return input < DeviceChannels || input == DisconnectedInput;
        }

        private bool IsValidOutput(int output)
        {
            return output < DeviceChannels || output == MonitorOutput;
        }

        private static void CheckInput(int deviceInput)
        {
            if (deviceInput < 0 || deviceInput >= Channels)
            {
                throw new ArgumentOutOfRangeException("deviceInput", deviceInput, "A device input is 0..15.");
            }
        }

        #endregion

        #region State

        public bool IsConnected
        {
            get { return isConnected; }
        }

        /// <summary>
        /// Device input routed to each of the 16 device outputs. On protocol 1, index 14 is the
        /// monitor output and index 15 stays disconnected.
        /// </summary>
        public byte[] Routing
        {
            get { lock (syncRoot) { return (byte[])routing.Clone(); } }
        }

        public bool IsFanOn
        {
            get { lock (syncRoot) { return isFanOn; } }
        }

        public bool IsFrontLockOn
        {
            get { lock (syncRoot) { return isFrontLockOn; } }
        }

        public bool IsDhcp
        {
            get { lock (syncRoot) { return isDhcp; } }
        }

        public IPAddress IP
        {
            get { lock (syncRoot) { return new IPAddress(ip); } }
        }

        public IPAddress Gateway
        {
            get { lock (syncRoot) { return new IPAddress(gateway); } }
        }

        public IPAddress SubnetMask
        {
            get { lock (syncRoot) { return new IPAddress(subnetMask); } }
        }

        public IPAddress ServerIP
        {
            get { lock (syncRoot) { return new IPAddress(serverIp); } }
        }

        public int ServerPort
        {
            get { lock (syncRoot) { return serverPort; } }
        }

        /// <summary>
        /// Output format index of each of the 16 device channels.
        /// </summary>
        public byte[] OutputFormats
        {
            get { lock (syncRoot) { return (byte[])outputFormats.Clone(); } }
        }

        public Version Firmware
        {
            get { lock (syncRoot) { AdvanceUpdate(); return firmware; } }
        }

        public byte Pld
        {
            get { lock (syncRoot) { AdvanceUpdate(); return pld; } }
        }

        /// <summary>
        /// SystemState value: 1 (BootingCompleted) when idle, the update's states while updating.
        /// </summary>
        public byte State
        {
            get { lock (syncRoot) { AdvanceUpdate(); return state; } }
        }

        /// <summary>
        /// How many factory defaults it has carried out.
        /// </summary>
        public int FactoryDefaults
        {
            get { lock (syncRoot) { return factoryDefaults; } }
        }

        /// <summary>
        /// Changes what a device input carries, as plugging or unplugging a source would, and
        /// raises the inputs-changed bit. A null or 255 type means no signal.
        /// </summary>
        public void SetInputSignal(int deviceInput, byte? signalType, bool hdcpOn)
        {
            CheckInput(deviceInput);
            lock (syncRoot)
            {
                signals[deviceInput] = (signalType == NoSignal) ? null : signalType;
                hdcp[deviceInput] = hdcpOn;
                changedBits |= InputsChangedBit;
            }
        }

        /// <summary>
        /// Changes whether a reference signal is present.
        /// </summary>
        public void SetReferenceSignal(bool isPresent)
        {
            lock (syncRoot)
            {
                hasReferenceSignal = isPresent;
            }
        }

        /// <summary>
        /// Routing output i to input i (the monitor output to input 0), fan off, front lock off,
        /// output formats 0. Network and server settings are not touched. Caller holds syncRoot.
        /// </summary>
        private void SetDefaultSettings()
        {
            for (int output = 0; output < Channels; output++)
            {
                byte input;
                if (output == MonitorOutput)
                {
                    input = 0;
                }
                else if (output < DeviceChannels)
                {
                    input = (byte)output;
                }
                else
                {
                    input = DisconnectedInput;
                }
                SetRoute(output, input);
            }
            isFanOn = false;
            isFrontLockOn = false;
            Array.Clear(outputFormats, 0, outputFormats.Length);
        }

        /// <summary>
        /// Caller holds syncRoot. A real change raises the outputs-changed bit.
        /// </summary>
        private void SetRoute(int output, byte input)
        {
            if (routing[output] != input)
            {
                routing[output] = input;
                changedBits |= OutputsChangedBit;
            }
        }

        /// <summary>
        /// Moves a running update on by the time elapsed since its start. Firmware: FWUpdate for 90%
        /// of the time, then Booting. PLD: PLDUpdateStarted for 10%, PLDUpdate with a percentage
        /// up to 80%, PLDUpdateEnded up to 90%, then Booting, and at the end EndUpdate. Caller
        /// holds syncRoot.
        /// </summary>
        private void AdvanceUpdate()
        {
            if (updateTarget == 0)
            {
                return;
            }

            long elapsed = updateClock.ElapsedMilliseconds;
            int total = options.UpdateMilliseconds;
            if (elapsed >= total)
            {
                EndUpdate();
                return;
            }

            double part = (double)elapsed / total;
            if (updateTarget == UpdateTargetFirmware)
            {
                state = (part < 0.9) ? StateFWUpdate : StateBooting;
            }
            else if (part < 0.1)
            {
                state = StatePldUpdateStarted;
            }
            else if (part < 0.8)
            {
                state = StatePldUpdate;
                updatePercent = (byte)Math.Min(99, (int)((part - 0.1) / 0.7 * 100));
            }
            else if (part < 0.9)
            {
                state = StatePldUpdateEnded;
                updatePercent = 100;
            }
            else
            {
                state = StateBooting;
            }
        }

        /// <summary>
        /// Ends the running update as the unit does: it takes the new version and restarts, so it
        /// is BootingCompleted again and its connection drops; the run loop then connects to the
        /// server again. The update timer calls it when no request has. Caller holds syncRoot.
        /// </summary>
        private void EndUpdate()
        {
            if (updateTarget == 0)
            {
                return;
            }
            if (updateTarget == UpdateTargetFirmware)
            {
                firmware = new Version(options.UpdateFirmware.Major, options.UpdateFirmware.Minor);
            }
            else
            {
                pld = options.UpdatePld.Value;
            }
            updateTarget = 0;
            updateClock.Reset();
            updateTimer.Dispose();
            updatePercent = 0;
            state = StateBootingCompleted;
            Disconnect(tcpClient);
        }

        #endregion

        #region Connection

        /// <summary>
        /// How long it waits before it connects again after a connection has ended or failed.
        /// </summary>
        private const int RetryMilliseconds = 1000;

        /// <summary>
        /// Starts a background thread that keeps the device on options.Host:options.Port, as a
        /// unit keeps trying to reach its server: it connects, serves frames until the connection
        /// ends, and connects again about once a second until Close.
        /// </summary>
        public void Start()
        {
            if (runThread != null)
            {
                throw new InvalidOperationException("Already started.");
            }

            stopEvent.Reset();
            runThread = new Thread(Run);
            runThread.IsBackground = true;
            runThread.Name = "FendabexDevice " + options.FrameId;
            runThread.Start();
        }

        /// <summary>
        /// Stops reconnecting, closes its side of the connection and waits for the run loop to end.
        /// </summary>
        public void Close()
        {
            stopEvent.Set();
            Disconnect(tcpClient);

            Thread thread = runThread;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Waits until Close has stopped it. Returns false on a timeout.
        /// </summary>
        public bool WaitUntilClosed(int millisecondsTimeout)
        {
            return stopEvent.WaitOne(millisecondsTimeout);
        }

        private void Run()
        {
            do
            {
                var client = new TcpClient();
                try
                {
                    client.NoDelay = true;
                    client.Connect(options.Host, options.Port);
                }
                catch (SocketException)
                {
                    client.Close();
                    continue;
                }

                tcpClient = client;
                // Close sets stopEvent before it reads tcpClient, so a client it missed is not
                // served.
                if (!stopEvent.WaitOne(0))
                {
                    Console.WriteLine("Connected to {0}:{1}.", options.Host, options.Port);
                    isConnected = true;
                    ReadLoop(client);
                    isConnected = false;
                    Console.WriteLine("Connection closed.");
                }
                client.Close();
            } while (!stopEvent.WaitOne(RetryMilliseconds));
        }

        /// <summary>
        /// Shuts the connection down both ways, which also ends a read that waits on it.
        /// </summary>
        private static void Disconnect(TcpClient client)
        {
            if (client == null)
            {
                return;
            }
            try
            {
                client.Client.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            client.Close();
        }

        /// <summary>
        /// Serves one connection until it ends; Run then closes it.
        /// </summary>
        private void ReadLoop(TcpClient client)
        {
            var buffer = new byte[1024];
            var pending = new List<byte>();
            try
            {
                NetworkStream stream = client.GetStream();
                while (true)
                {
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0)
                    {
                        break;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        pending.Add(buffer[i]);
                    }
                    byte[] frame;
                    while ((frame = TakeFrame(pending)) != null)
                    {
                        HandleFrame(stream, frame);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
            catch (InvalidOperationException)
            {
                // Closed before the serving thread got its stream.
            }
        }

        /// <summary>
        /// Takes the next whole frame off the front of the received bytes, or returns null while
        /// the frame is incomplete. Bytes that cannot start a frame (a length outside 6..64, a
        /// second byte other than 64, a bad checksum) are dropped one at a time until the stream
        /// lines up again.
        /// </summary>
        private static byte[] TakeFrame(List<byte> pending)
        {
            while (pending.Count > 0)
            {
                int length = pending[0];
                if (length < MinFrameLength || length > MaxFrameLength || (pending.Count > 1 && pending[1] != FrameMark))
                {
                    pending.RemoveAt(0);
                    continue;
                }
                if (pending.Count < length)
                {
                    return null;
                }

                byte[] frame = pending.GetRange(0, length).ToArray();
                if (CalcCheckSum(frame, length - 1) != frame[length - 1])
                {
                    pending.RemoveAt(0);
                    continue;
                }
                pending.RemoveRange(0, length);
                return frame;
            }
            return null;
        }

        /// <summary>
        /// A failed write ends the connection: the read that follows fails too.
        /// </summary>
        private static void Send(NetworkStream stream, byte[] frame)
        {
            try
            {
                stream.Write(frame, 0, frame.Length);
            }
            catch (IOException)
            {
                stream.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Frames

        /// <summary>
        /// The byte that makes the sum of the first count bytes and itself 0 modulo 256.
        /// </summary>
        public static byte CalcCheckSum(byte[] frame, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += frame[i];
            }
            return (byte)(-sum);
        }

        private byte[] Reply(byte[] request, byte[] payload)
        {
            return Frame(request[2], request[4], payload);
        }

        private byte[] Ack(byte[] request, bool isOk)
        {
            return Frame(request[2], isOk ? AckCode : NackCode, new byte[0]);
        }

        private byte[] Frame(byte messageId, byte command, byte[] payload)
        {
            var frame = new byte[MinFrameLength + payload.Length];
            frame[0] = (byte)frame.Length;
            frame[1] = FrameMark;
            frame[2] = messageId;
            frame[3] = options.FrameId;
            frame[4] = command;
            Array.Copy(payload, 0, frame, 5, payload.Length);
            frame[frame.Length - 1] = CalcCheckSum(frame, frame.Length - 1);
            return frame;
        }

        private void HandleFrame(NetworkStream stream, byte[] request)
        {
            // Frames for another frame ID belong to another device on a shared link.
            if (request[3] != AnyFrameId && request[3] != options.FrameId)
            {
                return;
            }

            byte[] reply;
            lock (syncRoot)
            {
                AdvanceUpdate();
                reply = Answer(request);
            }
            if (reply != null)
            {
                Send(stream, reply);
            }
        }

        /// <summary>
        /// Carries out one request and builds its reply from the state, or returns null for the
        /// commands that have none. Caller holds syncRoot.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            int length = request.Length;
            bool isIdle = (state == StateBootingCompleted);

            switch ((Command)request[4])
            {
                case Command.GetModelId:
                    return (length == 6) ? Reply(request, new[] { options.ModelId }) : Ack(request, false);
                case Command.GetSysInfo:
                    return (length == 6) ? Reply(request, SysInfo()) : Ack(request, false);
                case Command.GetMacAddress:
                    return (length == 6) ? Reply(request, (byte[])options.Mac.Clone()) : Ack(request, false);
                case Command.GetStatus:
                    return (length == 6) ? Reply(request, Status()) : Ack(request, false);
                case Command.GetInputSignalInfo:
                    return (length == 6) ? Reply(request, InputSignalInfo()) : Ack(request, false);
                case Command.GetNetworkInfo:
                    return (length == 6) ? Reply(request, NetworkInfo()) : Ack(request, false);
                case Command.GetOutputChannelInfo:
                    return (length == 6) ? Reply(request, OutputChannelInfo()) : Ack(request, false);
                case Command.GetOutputFormat:
                    return (length == 6) ? Reply(request, (byte[])outputFormats.Clone()) : Ack(request, false);
                case Command.Update:
                    return Update(request);
                case Command.SetSystemSettings:
                    return Ack(request, isIdle && SetSystemSettings(request));
                case Command.SetFrontLockState:
                    return Ack(request, isIdle && SetFrontLockState(request));
                case Command.SetNetworkSettings:
                    return Ack(request, isIdle && SetNetworkSettings(request));
                case Command.SetServerSettings:
                    return Ack(request, isIdle && SetServerSettings(request));
                case Command.SetAllChannel:
                    if (isIdle)
                    {
                        SetAllChannel(request);
                    }
                    return null;
                case Command.SetChannel:
                    if (isIdle)
                    {
                        SetChannel(request);
                    }
                    return null;
                case Command.SetOutputFormat:
                    if (isIdle)
                    {
                        SetOutputFormat(request);
                    }
                    return null;
                default:
                    return Ack(request, false);
            }
        }

        #endregion

        #region Replies with data

        /// <summary>
        /// State, fan, PLD version, firmware major and minor, the routing bytes (14 on protocol 1,
        /// else 16), the monitor output's input, DHCP flag, IP, gateway, mask, MAC, server port
        /// (high byte first), server IP and model ID.
        /// </summary>
        private byte[] SysInfo()
        {
            int routingBytes = (profile.ProtocolVer == 1) ? 14 : 16;
            var payload = new List<byte>();
            payload.Add(state);
            payload.Add((byte)(isFanOn ? 1 : 0));
            payload.Add(pld);
            payload.Add((byte)firmware.Major);
            payload.Add((byte)firmware.Minor);
            for (int output = 0; output < routingBytes; output++)
            {
                payload.Add(routing[output]);
            }
            payload.Add(MonitorOutput >= 0 ? routing[MonitorOutput] : DisconnectedInput);
            // The network part has the layout of the network info reply.
            payload.AddRange(NetworkInfo());
            payload.Add(options.ModelId);
            return payload.ToArray();
        }

        /// <summary>
        /// [5] state, [6] AdditionalData, [7] AdditionalData2. While idle AdditionalData carries
        /// the change bits, which are cleared by being reported; during a PLD update it carries
        /// the percentage, and in the other update states 0 (the bits wait for the next idle
        /// report).
        /// </summary>
        private byte[] Status()
        {
            byte additionalData = 0;
            if (state == StateBootingCompleted)
            {
                additionalData = changedBits;
                changedBits = 0;
            }
            else if (state == StatePldUpdate || state == StatePldUpdateEnded)
            {
                additionalData = updatePercent;
            }

            byte additionalData2 = FrontLockSupportedBit;
            if (isFrontLockOn)
            {
                additionalData2 |= FrontLockOnBit;
            }
            if (hasReferenceSignal)
            {
                additionalData2 |= ReferenceSignalBit;
            }
            return new[] { state, additionalData, additionalData2 };
        }

        /// <summary>
        /// One type byte per device input (14 on protocol 1, 16 on 2, 10 on 3, 16 later; 255 for
        /// no signal), then, except on protocol 2, one HDCP flag byte per input after the SDI
        /// ones: the flag of input i sits infoSize + i - sdiInputs bytes after [5]. Padded with
        /// zeros to the 22 bytes (protocol 1-3) or 32 bytes the reader requires.
        /// </summary>
        private byte[] InputSignalInfo()
        {
            int version = profile.ProtocolVer;
            int infoSize = (version == 1) ? 14 : (version == 3) ? 10 : 16;
            bool hasFlags = (version != 2);
            int sdiInputs = profile.NumOfSDIChannels;
            int flagCount = hasFlags ? Math.Max(0, infoSize - sdiInputs) : 0;
            int minimum = (version <= 3) ? 22 : 32;

            var payload = new byte[Math.Max(minimum, infoSize + flagCount)];
            for (int input = 0; input < infoSize; input++)
            {
                payload[input] = signals[input].HasValue ? signals[input].Value : NoSignal;
                if (hasFlags && input >= sdiInputs)
                {
                    payload[infoSize + input - sdiInputs] = (byte)((signals[input].HasValue && hdcp[input]) ? 1 : 0);
                }
            }
            return payload;
        }

        /// <summary>
        /// DHCP flag, IP, gateway, mask, MAC, server port (high byte first), server IP: 25 bytes.
        /// </summary>
        private byte[] NetworkInfo()
        {
            var payload = new List<byte>();
            payload.Add((byte)(isDhcp ? 1 : 0));
            payload.AddRange(ip);
            payload.AddRange(gateway);
            payload.AddRange(subnetMask);
            payload.AddRange(options.Mac);
            payload.Add((byte)(serverPort >> 8));
            payload.Add((byte)serverPort);
            payload.AddRange(serverIp);
            return payload.ToArray();
        }

        /// <summary>
        /// Input of each device output: 15 bytes on protocol 1 (the last is the monitor output),
        /// else 16.
        /// </summary>
        private byte[] OutputChannelInfo()
        {
            int count = (profile.ProtocolVer == 1) ? 15 : 16;
            var payload = new byte[count];
            Array.Copy(routing, payload, count);
            return payload;
        }

        /// <summary>
        /// [5] target (1 firmware, 2 PLD), [6] action (0 ask the update file's version, 1 start).
        /// Reply: [5] error code, then the file's version (firmware major and minor, or the PLD
        /// version).
        /// </summary>
        private byte[] Update(byte[] request)
        {
            if (request.Length != 9 || (request[5] != UpdateTargetFirmware && request[5] != UpdateTargetPld) || request[6] > 1)
            {
                return Ack(request, false);
            }

            byte target = request[5];
            bool hasFile = (target == UpdateTargetFirmware) ? options.UpdateFirmware != null : options.UpdatePld.HasValue;
            var payload = new byte[3];
            if (!hasFile)
            {
                payload[0] = UpdateNoFile;
                return Reply(request, payload);
            }

            if (request[6] == 1)
            {
                if (state != StateBootingCompleted)
                {
                    payload[0] = UpdateBusy;
                    return Reply(request, payload);
                }
                updateTarget = target;
                updatePercent = 0;
                updateClock.Restart();
                updateTimer = new Timer(x => { lock (syncRoot) { EndUpdate(); } }, null, options.UpdateMilliseconds, Timeout.Infinite);
                state = (target == UpdateTargetFirmware) ? StateFWUpdate : StatePldUpdateStarted;
            }

            payload[0] = UpdateSuccess;
            if (target == UpdateTargetFirmware)
            {
                payload[1] = (byte)options.UpdateFirmware.Major;
                payload[2] = (byte)options.UpdateFirmware.Minor;
            }
            else
            {
                payload[1] = options.UpdatePld.Value;
            }
            return Reply(request, payload);
        }

        #endregion

        #region Settings

        /// <summary>
        /// [5] the monitor output's input (a device ID; ignored where there is no monitor output),
        /// [6] fan, [7] factory default. A factory default restores the default settings and keeps
        /// the network and server settings.
        /// </summary>
        private bool SetSystemSettings(byte[] request)
        {
            if (request.Length != 12 || request[6] > 1 || request[7] > 1)
            {
                return false;
            }
            if (request[7] == 1)
            {
                SetDefaultSettings();
                factoryDefaults++;
                return true;
            }
            if (MonitorOutput >= 0)
            {
                if (!IsValidInput(request[5]))
                {
                    return false;
                }
                SetRoute(MonitorOutput, request[5]);
            }
            isFanOn = (request[6] == 1);
            return true;
        }

        private bool SetFrontLockState(byte[] request)
        {
            if (request.Length != 7 || request[5] > 1)
            {
                return false;
            }
            isFrontLockOn = (request[5] == 1);
            return true;
        }

        /// <summary>
        /// [5] DHCP flag, [6..9] IP, [10..13] gateway, [14..17] mask. Only stored and reported.
        /// </summary>
        private bool SetNetworkSettings(byte[] request)
        {
            if (request.Length != 19 || request[5] > 1)
            {
                return false;
            }
            bool newDhcp = (request[5] == 1);
            byte[] newIp = Slice(request, 6, 4);
            byte[] newGateway = Slice(request, 10, 4);
            byte[] newMask = Slice(request, 14, 4);
            if (newDhcp != isDhcp || !SameBytes(newIp, ip) || !SameBytes(newGateway, gateway) || !SameBytes(newMask, subnetMask))
            {
                isDhcp = newDhcp;
                ip = newIp;
                gateway = newGateway;
                subnetMask = newMask;
                changedBits |= NetworkChangedBit;
            }
            return true;
        }

        /// <summary>
        /// [5..6] server port, high byte first, [7..10] server IP. Only stored and reported: the
        /// stand-in stays on the link it has.
        /// </summary>
        private bool SetServerSettings(byte[] request)
        {
            if (request.Length != 12)
            {
                return false;
            }
            int newPort = (request[5] << 8) | request[6];
            byte[] newServerIp = Slice(request, 7, 4);
            if (newPort != serverPort || !SameBytes(newServerIp, serverIp))
            {
                serverPort = newPort;
                serverIp = newServerIp;
                changedBits |= NetworkChangedBit;
            }
            return true;
        }

        /// <summary>
        /// 16 bytes: the device input of each device output. A frame with an invalid input is
        /// dropped whole. On protocol 1 the 16th byte has no output and is not stored.
        /// </summary>
        private void SetAllChannel(byte[] request)
        {
            if (request.Length != 6 + Channels)
            {
                return;
            }
            int outputs = (MonitorOutput >= 0) ? MonitorOutput + 1 : DeviceChannels;
            for (int output = 0; output < outputs; output++)
            {
                if (!IsValidInput(request[5 + output]))
                {
                    return;
                }
            }
            for (int output = 0; output < outputs; output++)
            {
                SetRoute(output, request[5 + output]);
            }
        }

        /// <summary>
        /// Output/input pairs of device IDs. A frame with an invalid pair is dropped whole.
        /// </summary>
        private void SetChannel(byte[] request)
        {
            int pairs = (request.Length - 6) / 2;
            if ((request.Length - 6) % 2 != 0)
            {
                return;
            }
            for (int pair = 0; pair < pairs; pair++)
            {
                if (!IsValidOutput(request[5 + pair * 2]) || !IsValidInput(request[6 + pair * 2]))
                {
                    return;
                }
            }
            for (int pair = 0; pair < pairs; pair++)
            {
                SetRoute(request[5 + pair * 2], request[6 + pair * 2]);
            }
        }

        /// <summary>
        /// [5] device channel, [6] format index.
        /// </summary>
        private void SetOutputFormat(byte[] request)
        {
            if (request.Length != 8 || request[5] >= DeviceChannels)
            {
                return;
            }
            outputFormats[request[5]] = request[6];
        }

        private static byte[] Slice(byte[] data, int start, int count)
        {
            var part = new byte[count];
            Array.Copy(data, start, part, 0, count);
            return part;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion
    }
}
