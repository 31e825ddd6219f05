using System.Collections.Concurrent;
using RalleTia;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test joins the driver to the camera's stand-in, as a caller's program does.
    /// </summary>
    public class VaddioRoboShotDriverTests
    {
        private readonly RoboShotCameraStandIn _camera = new()
        {
            Address = "127.0.0.1",
            Gateway = "127.0.0.1",
            NetMask = "255.0.0.0",
            Hostname = "camera-one",
            MacAddress = "02:00:00:00:00:01",
            Vlan = "0"
        };

        private readonly VaddioRoboShotDriver _driver;
        /// <summary>
        /// Filled by the handler wired in the constructor; tests count its entries to see how often
        /// NetworkChanged was raised.
        /// </summary>
        private readonly List<NetworkEventArgs> _networkChanges = new();

        public VaddioRoboShotDriverTests()
        {
            _driver = new VaddioRoboShotDriver(_camera);
            _driver.NetworkChanged += (_, network) => _networkChanges.Add(network);
        }

        private void Register()
        {
            // Disposed when this method returns, so the handler is removed at the end; otherwise a
            // later Register in the same test would call Set on an already disposed event.
            using var registered = new ManualResetEventSlim();
            EventHandler<RegisteredEventArgs> handler = (_, args) =>
            {
                if (args.IsRegistered)
                {
                    registered.Set();
                }
            };
            _driver.Registered += handler;
            _driver.Register();
            // Fails the test if Registered with true does not come within 5 seconds.
            Assert.True(registered.Wait(5000), "Registered was not raised with true");
            _driver.Registered -= handler;
        }

        /// <summary>
        /// Calls the controls, then returns what the camera received once it has as many commands as
        /// expected.
        /// </summary>
        private List<string> Send(int expected, params Action[] controls)
        {
            // Taken before any control runs, so the returned slice holds only this call's
            // commands: with one command already received, Send(4, ...) waits for a total of 5 and
            // skips the first.
            var before = _camera.Received.Count;
            foreach (var control in controls)
            {
                control();
            }
            Assert.True(_camera.WaitForCommands(before + expected), "The camera did not receive the commands");
            return _camera.Received.Skip(before).ToList();
        }

#region Jobs
        [Fact]
        public void Register_ReadsTheNetworkSettingsThenRegisters()
        {
            Register();

            Assert.True(_driver.IsRegistered);
            var network = Assert.Single(_networkChanges);
            Assert.Equal(("127.0.0.1", "127.0.0.1", "255.0.0.0", "camera-one", "02:00:00:00:00:01", "0"),
                (network.Address, network.Gateway, network.NetMask, network.Hostname, network.MacAddress, network.Vlan));
            Assert.Equal("camera-one", _driver.ToString());
        }

        [Fact]
        public void Register_IsNotCompletedWhenUnregisteredBeforeTheSettingsAreRead()
        {
            using var registered = new ManualResetEventSlim();
            _driver.Registered += (_, args) =>
            {
                if (args.IsRegistered)
                {
                    registered.Set();
                }
            };
            // The welcome reply is raised when the camera connects, before any settings answer, so
            // Unregister happens between connecting and reading the settings.
            _camera.DataReceived += (_, received) =>
            {
                if (received.String.Contains("Welcome"))
                {
                    _driver.Unregister();
                }
            };

            _driver.Register();

            // Waits a full second and expects the wait to time out.
            Assert.False(registered.Wait(1000), "Registered was raised with true after Unregister");
            Assert.False(_driver.IsRegistered);
            Assert.Empty(_networkChanges);
        }

        [Fact]
        public void PanAndTilt_ReachTheCameraAndPanStopStopsBoth()
        {
            Register();

            Assert.Equal(new[] { "camera tilt up", "camera tilt down", "camera pan left", "camera pan right" },
                Send(4, _driver.Up, _driver.Down, _driver.Left, _driver.Right));
            Assert.Equal(("right", "down"), (_camera.Pan, _camera.Tilt));

            // PanStop is expected to send two commands, one stopping pan and one stopping tilt.
            Send(2, _driver.PanStop);
            Assert.Equal(("stop", "stop"), (_camera.Pan, _camera.Tilt));
        }

        [Fact]
        public void Zoom_ReachesTheCamera()
        {
            Register();

            Send(1, _driver.ZoomIn);
            Assert.Equal("in", _camera.Zoom);
            Assert.Equal(new[] { "camera zoom out", "camera zoom stop" }, Send(2, _driver.ZoomOut, _driver.ZoomStop));
            Assert.Equal("stop", _camera.Zoom);
        }

        [Fact]
        public void Presets_AreStoredAndRecalledOnTheCamera()
        {
            Register();

            Send(3, () => _driver.SetPreset(1), () => _driver.SetPreset(9), () => _driver.RecallPreset(9));

            Assert.Equal(new[] { 1, 9 }, _camera.StoredPresets);
            Assert.Equal(9, _camera.RecalledPreset);
        }

        [Fact]
        public void Unregister_DisconnectsAndLaterControlsReachNothing()
        {
            Register();
            var before = _camera.Received.Count;

            _driver.Unregister();
            _driver.ZoomIn();

            Assert.False(_driver.IsRegistered);
            Assert.False(_camera.IsConnected);
            // A short 200 ms wait that is expected to time out, because no new command should
            // arrive.
            Assert.False(_camera.WaitForCommands(before + 1, 200));
        }

        [Fact]
        public void ClassLogger_ReceivesTheDriversLinesAndTheLinks()
        {
            var sink = new CollectingSink();
            _driver.ClassLogger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Sink(sink).CreateLogger();

            Register();

            // Serilog renders a string property with quotes, so the expected type names below are
            // wrapped in quotes.
            var sources = sink.Events.Select(logEvent => logEvent.Properties["SourceContext"].ToString()).ToList();
            Assert.Contains($"\"{typeof(VaddioRoboShotDriver).FullName}\"", sources);
            Assert.Contains($"\"{typeof(RoboShotCameraStandIn).FullName}\"", sources);
        }
#endregion

#region Rules
        [Fact]
        public void PresetOutsideOneToNine_IsNeverSent()
        {
            Register();

            // The zoom comes last, so a preset sent before it would be the first command received.
            var received = Send(1, () => _driver.SetPreset(0), () => _driver.SetPreset(10),
                () => _driver.RecallPreset(0), () => _driver.RecallPreset(10), _driver.ZoomIn);

            Assert.Equal(new[] { "camera zoom in" }, received);
        }

        [Fact]
        public void ControlBeforeRegistered_IsNeverSent()
        {
            // Called before any connection, so it must not reach the camera.
            _driver.ZoomIn();
            // Connected, but not yet registered.
            _camera.ConnectionChanged += (_, _) =>
            {
                _driver.ZoomIn();
                _driver.PanStop();
            };

            Register();

            // Only the settings request may arrive; the three controls came before registration.
            Assert.Equal(new[] { "network settings get" }, _camera.Received);
        }

        [Fact]
        public void NetworkChanged_IsRaisedOnlyWhenASettingDiffers()
        {
            Register();
            _driver.Unregister();
            // A second registration with unchanged settings must not raise NetworkChanged again.
            Register();
            Assert.Single(_networkChanges);

            _driver.Unregister();
            _camera.Hostname = "camera-two";
            Register();

            Assert.Equal(2, _networkChanges.Count);
            Assert.Equal("camera-two", _networkChanges[1].Hostname);
        }

        [Fact]
        public void ToString_FallsBackToTheAddressWithoutHostname()
        {
            _camera.Hostname = "";

            Register();

            // With an empty hostname, the driver's text is expected to be the camera's address.
            Assert.Equal("127.0.0.1", _driver.ToString());
        }
#endregion

        private class CollectingSink : ILogEventSink
        {
            /// <summary>
            /// A concurrent queue lets log events be added while a test reads them.
            /// </summary>
            public readonly ConcurrentQueue<LogEvent> Events = new();

            public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);
        }
    }
}
