/*
 * Runs each device operation end to end against the device object that DeviceSession provides
 * along with the identified FENDABEXClient. Each test checks both sides: what the device received
 * and what the client reads back. DeviceSession.WaitUntil is used where a change reaches the other
 * side only some time after the call. Every test uses its own last MAC byte, so entries added to
 * the shared Settings.ClientSettings never match a device in another test. The last tests cover
 * the link itself: replies that arrive early, a peer that closes the connection and a peer that
 * never answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ApplicationSettings;
using Communications;
using ControlPanels;
using FendabexDevice;
using Xunit;

namespace CydeVik.Tests
{
    public class ClientJobTests
    {
        /// <summary>
        /// Builds options whose MAC differs only in the last byte. Model ID 1 and frame ID 3 are
        /// the defaults most tests rely on, and two tests pass other model IDs.
        /// </summary>
        private static DeviceOptions Options(byte lastMacByte, byte modelId = 1, byte frameId = 3)
        {
            return new DeviceOptions
            {
                FrameId = frameId,
                ModelId = modelId,
                Mac = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x00, lastMacByte },
            };
        }

        [Fact]
        public void IdentifyReadsModelVersionsNetworkAndRoutingWithTheDefaultName()
        {
            using (var session = new DeviceSession(Options(0x10)))
            {
                FENDABEXClient client = session.Client;
                Assert.Equal("FENDABEX-HD8866SM", client.ModelName);
                // With no stored entry for this MAC, the alias is the default name built from
                // frame ID 3.
                Assert.Equal("FENDABEX03", client.Alias);
                Assert.Equal((byte)3, client.FrameId);
                Assert.Equal("1.0", client.FirmwareVersion);
                Assert.Equal("10", client.PldVersion);
                Assert.Equal(IPAddress.Parse("192.0.2.10"), client.NetworkInfo.IP);
                Assert.Equal("020000000010", client.MacAddress.ToString());
                Assert.False(client.IsLocked);
                // The stand-in starts with output i routed from input i.
                Assert.Equal(Enumerable.Range(0, 14), client.VideoChannels.Take(14).Select(x => x.InputChId));
                // Index 14 lies beyond the fourteen routed outputs and is still supported, while
                // index 15 is not. This matches the flag 0x7FFF that ProtocolRuleTests expects for
                // model 1.
                Assert.True(client.VideoChannels[14].IsSupported);
                Assert.False(client.VideoChannels[15].IsSupported);
            }
        }

        [Fact]
        public void IdentifyRestoresStoredNameAndLockByMac()
        {
            // ClientSettings is shared across tests, so the entry is added under its lock before
            // the device is identified. Identification then finds the entry by MAC.
            lock (Settings.ClientSettings.LockObj)
            {
                Settings.ClientSettings.Add(new ClientInfo { MacAddress = "020000000011", Name = "Studio A", IsLocked = true });
            }
            using (var session = new DeviceSession(Options(0x11)))
            {
                Assert.Equal("Studio A", session.Client.Alias);
                Assert.True(session.Client.IsLocked);
            }
        }

        [Fact]
        public void TakeOnSomeOutputsRoutesOnlyThoseAndTheClientReadsItBack()
        {
            using (var session = new DeviceSession(Options(0x12)))
            {
                // 0x5 sets bits 0 and 2, so outputs at indices 0 and 2 go to input 7, while index
                // 1 keeps its starting input 1.
                Assert.True(session.Client.SetOutputChannel(0x5, 7));
                // WaitUntil is used here instead of a plain assert, so the change may land after
                // SetOutputChannel returns.
                DeviceSession.WaitUntil(() => session.Device.Routing[0] == 7 && session.Device.Routing[2] == 7, "the routing");
                Assert.Equal(1, session.Device.Routing[1]);
                DeviceSession.WaitUntil(() => session.Client.VideoChannels[2].InputChId == 7, "the client to read the routing");
            }
        }

        [Fact]
        public void TakeOnAllOutputsRoutesEveryOutputAndKeepsTheMonitor()
        {
            using (var session = new DeviceSession(Options(0x13)))
            {
                // The monitor output at index 14 is set to input 4 first. Taking every available
                // output must then leave it at 4, even though AvailableOutChFlag includes bit 14,
                // while indices 0 to 13 go to input 5.
                Assert.True(session.Client.SetSystemSettings(4, true));
                Assert.True(session.Client.SetOutputChannel(session.Client.Profile.AvailableOutChFlag, 5));
                DeviceSession.WaitUntil(() => session.Device.Routing.Take(14).All(x => x == 5), "all outputs routed");
                Assert.Equal(4, session.Device.Routing[14]);
            }
        }

        [Fact]
        public void OutputOffDisconnectsTheSelectedOutputs()
        {
            using (var session = new DeviceSession(Options(0x14)))
            {
                // Turning outputs off means routing them to the profile's DisconnectedInputChId,
                // and 0x3 selects indices 0 and 1.
                int disconnected = session.Client.Profile.DisconnectedInputChId;
                Assert.True(session.Client.SetOutputChannel(0x3, disconnected));
                DeviceSession.WaitUntil(() => session.Device.Routing[0] == disconnected && session.Device.Routing[1] == disconnected, "outputs off");
                DeviceSession.WaitUntil(() => !session.Client.VideoChannels[1].IsConnected, "the client to see output 2 off");
            }
        }

        [Fact]
        public void FrontLockTurnsOnAndOff()
        {
            using (var session = new DeviceSession(Options(0x15)))
            {
                // Support becomes known only some time after the session starts, so the test waits
                // for it before using the lock.
                DeviceSession.WaitUntil(() => session.Client.IsFrontLockSupported, "front lock support");
                Assert.True(session.Client.SetFrontLockState(true));
                // The device side has already changed when SetFrontLockState returns, while the
                // client's own IsFrontLockOn follows later and has to be polled.
                Assert.True(session.Device.IsFrontLockOn);
                DeviceSession.WaitUntil(() => session.Client.IsFrontLockOn, "the client to see the lock on");
                Assert.True(session.Client.SetFrontLockState(false));
                Assert.False(session.Device.IsFrontLockOn);
                DeviceSession.WaitUntil(() => !session.Client.IsFrontLockOn, "the client to see the lock off");
            }
        }

        [Fact]
        public void SystemSettingsSetTheMonitorChannelAndFan()
        {
            using (var session = new DeviceSession(Options(0x16)))
            {
                // The fan starts on. After the call, both the device and the client report it off
                // without any wait, unlike the routing changes above.
                Assert.True(session.Client.IsFanOn);
                Assert.True(session.Client.SetSystemSettings(4, false));
                Assert.Equal(4, session.Device.Routing[14]);
                Assert.False(session.Device.IsFanOn);
                Assert.False(session.Client.IsFanOn);
                Assert.Equal(4, session.Client.VideoChannels[14].InputChId);
            }
        }

        [Fact]
        public void FactoryDefaultResetsTheDevice()
        {
            using (var session = new DeviceSession(Options(0x17)))
            {
                // FactoryDefaults counts resets, so a value of 1 shows that exactly one reset
                // reached the device. The fan going off on both sides shows the defaults were
                // applied and read back.
                Assert.True(session.Client.DoFactoryDefault());
                Assert.Equal(1, session.Device.FactoryDefaults);
                Assert.False(session.Device.IsFanOn);
                Assert.False(session.Client.IsFanOn);
            }
        }

        [Fact]
        public void NetworkSettingsReachTheDeviceAndAreReadBack()
        {
            using (var session = new DeviceSession(Options(0x18)))
            {
                // The test edits the object returned by NetworkInfo in place and passes it back.
                // The asserts then compare the device and the client against the values set here.
                FENDABEXNetworkInfo settings = session.Client.NetworkInfo;
                settings.AddressMode = IPAddressMode.Static;
                settings.IP = IPAddress.Parse("192.0.2.55");
                settings.GatewayIP = IPAddress.Parse("192.0.2.254");
                settings.SubnetMask = IPAddress.Parse("255.255.0.0");
                settings.ServerIP = IPAddress.Parse("192.0.2.99");
                settings.ServerPort = 6001;

                Assert.True(session.Client.SetNetworkSettings(settings));

                Assert.Equal(settings.IP, session.Device.IP);
                Assert.Equal(settings.GatewayIP, session.Device.Gateway);
                Assert.Equal(settings.SubnetMask, session.Device.SubnetMask);
                Assert.Equal(settings.ServerIP, session.Device.ServerIP);
                Assert.Equal(6001, session.Device.ServerPort);
                Assert.Equal(settings.IP, session.Client.NetworkInfo.IP);
                Assert.Equal(6001, session.Client.NetworkInfo.ServerPort);
            }
        }

        [Fact]
        public void FirmwareUpdateReadsTheFileVersionAndTheRestartedDeviceReportsTheNewVersion()
        {
            // UpdateFirmware sets the version of the update file the device offers, which the test
            // later reads back as 2.1.
            DeviceOptions options = Options(0x19);
            options.UpdateFirmware = new Version(2, 1);
            options.UpdateMilliseconds = 500;
            using (var session = new DeviceSession(options))
            {
                FENDABEXClient client = session.Client;
                UpdateInfo info = new UpdateInfo();
                Assert.True(client.SendGetUpdateFileVersionCommand(SoftwareUpdateTarget.Firmware, ref info));
                Assert.Equal(FENDABEXUpdateErrorCode.Success, info.errorCode);
                Assert.Equal("2.1", UpdateInfo.FirmwareVersionToString(info.version));

                // As the system settings panel does: the update mode keeps the monitor quiet.
                client.WorkingMode = WorkingMode.Update;
                string errorMessage;
                Assert.True(client.StartFirmwareUpdate(out errorMessage));
                Assert.Equal((byte)SystemState.FWUpdate, session.Device.State);

                // At the end the device restarts: its link drops and it connects again.
                FENDABEXClient restarted = session.Accept();
                Assert.False(client.Connection.IsConnected);
                Assert.True(FENDABEXClient.IsIdentical(client, restarted));
                Assert.Equal("2.1", restarted.FirmwareVersion);
            }
        }

        [Fact]
        public void UpdateWithoutAnUpdateFileFails()
        {
            using (var session = new DeviceSession(Options(0x1a)))
            {
                UpdateInfo info = new UpdateInfo();
                Assert.True(session.Client.SendGetUpdateFileVersionCommand(SoftwareUpdateTarget.Firmware, ref info));
                // Without an update file the query itself succeeds, and the failure comes back in
                // errorCode, with no version.
                Assert.Equal(FENDABEXUpdateErrorCode.NoUpdateFile, info.errorCode);
                Assert.Null(info.version);

                string errorMessage;
                Assert.False(session.Client.StartFirmwareUpdate(out errorMessage));
                Assert.Equal("File does not exist.", errorMessage);
                // The device is still in its booted state, so the failed start never switched it
                // into firmware update.
                Assert.Equal((byte)SystemState.BootingCompleted, session.Device.State);
            }
        }

        [Fact]
        public void OutputFormatsAreReadAndSet()
        {
            // FENDABEX-HD808M-SE: protocol 3, output formats programmable. In SystemSetup the
            // monitor's own reads do not overwrite OutputFormats between the change and the send.
            using (var session = new DeviceSession(Options(0x1b, 11), WorkingMode.SystemSetup))
            {
                FENDABEXClient client = session.Client;
                // The format at index 2 reads 0 at first, so the 5 read after the set can only
                // have come from SetOutputFormatSettings.
                Assert.True(client.UpdateOutputSettings(false));
                Assert.Equal(0, client.OutputFormats[2]);

                client.OutputFormats[2] = 5;
                Assert.True(client.SetOutputFormatSettings(2));
                DeviceSession.WaitUntil(() => session.Device.OutputFormats[2] == 5, "the format on the device");
                Assert.True(client.UpdateOutputSettings(false));
                Assert.Equal(5, client.OutputFormats[2]);
            }
        }

        [Fact]
        public void InputSignalChangeRaisesInputSettingsWithTheHdcpFlag()
        {
            // FENDABEX-HD1616M: protocol 4, sixteen HDMI inputs.
            using (var session = new DeviceSession(Options(0x1c, 12)))
            {
                InputSignalSettingsChangedInfo changed = null;
                // Only Input changes are captured here, and every other kind of SettingsChanged is
                // ignored.
                session.Client.SettingsChanged += (sender, e) =>
                {
                    if (e.ChangedSettings == ClientSettingsChangedEventArgs.Settings.Input)
                        changed = e.Data as InputSignalSettingsChangedInfo;
                };

                session.Device.SetInputSignal(2, (byte)VideoSignalType.HD, true);

                DeviceSession.WaitUntil(() => changed != null, "SettingsChanged(Input)");
                // Input index 2 was given an HD signal with the flag set to true, and this shows
                // up as HasSignal together with IsHdcpOn. Input 3 was never given a signal, and
                // its row shows X as its status.
                Assert.Equal(VideoSignalState.HasSignal | VideoSignalState.IsHdcpOn, changed.SignalInfos[2].State);
                Assert.Equal(VideoSignalType.HD, changed.SignalInfos[2].SignalType);
                InputChInfoListItem row = new InputChInfoListItem(changed.SignalInfos, changed.PortInfo, 2);
                Assert.Equal("HDMI", row.PortName);
                Assert.Equal("ON", row.HDCP);
                Assert.Equal("X", new InputChInfoListItem(changed.SignalInfos, changed.PortInfo, 3).SignalStatus);
            }
        }

        [Fact]
        public void RepliesThatArriveBeforeTheWriteReturnsAreNotMissed()
        {
            using (var session = new DeviceSession(Options(0x1e)))
            {
                // Thirty lock commands in a row, alternating on and off, must each be
                // acknowledged, so one missed reply shows up as a failed call with its number.
                for (int i = 0; i < 30; i++)
                    Assert.True(session.Client.SendSetFrontLockStateCommand(i % 2 == 0), "acknowledgement " + i);
            }
        }

        [Fact]
        public void DeviceClosingItsConnectionRaisesCommunicationError()
        {
            using (var session = new DeviceSession(Options(0x1d)))
            {
                var detected = new ManualResetEventSlim();
                // The event may come from another thread, so the test waits on a handle with a
                // five-second limit.
                session.Client.CommunicationErrorDetected += sender => detected.Set();

                session.Device.Close();

                Assert.True(detected.Wait(5000));
                Assert.False(session.Client.Connection.IsConnected);
            }
        }

        [Fact]
        public void ADeviceThatStopsAnsweringOnTheNetworkCannotCommunicate()
        {
            // A peer that takes the connection and never answers. The TCP server leaves
            // MinTimeIntervalBetweenMessages at 0, and the timeouts must still count.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system choose a free port, which is then read back from
            // LocalEndpoint.
            listener.Start();
            using (var peer = new TcpClient())
            {
                peer.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                // The client wraps the accepted socket directly, with no server behind it, and the
                // peer never writes anything.
                var client = new FENDABEXClient(listener.AcceptTcpClient(), null);
                try
                {
                    Assert.True(client.Connect());
                    // UpdateModelID runs again on every poll, so requests keep going out until
                    // enough of them time out for CanCommunicate to turn false.
                    DeviceSession.WaitUntil(() => !client.UpdateModelID() && !client.CanCommunicate, "the timeouts to stop communication");
                }
                finally
                {
                    // This runs even when an assert fails, so the client, the socket and the
                    // listener are not left open.
                    client.Disconnect();
                    client.Dispose();
                    listener.Stop();
                }
            }
        }
    }
}
