// A plain stand-in for a Vaddio RoboSHOT camera on its Telnet link. The camera is a device that is
// not here: this class answers the driver's text commands as the camera's Telnet API does and keeps
// the camera's state (pan, tilt and zoom motion, stored presets, last recalled preset) in memory.
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Serilog;

namespace Stubs
{
    public class RoboShotCameraStandIn : IDorrorelCommunication, IDorrorelLogger
    {
        private const string PROMPT = "\r\n> ";
        private readonly object _lock = new();
        private readonly List<string> _received = new();
        private readonly SortedSet<int> _storedPresets = new();
        private Task _delivery = Task.CompletedTask;
        private ILogger _logger = Log.Logger.ForContext<RoboShotCameraStandIn>();

        public event EventHandler<DataReceivedEventArgs>? DataReceived;
        public event EventHandler<ConnectionChangedEventArgs>? ConnectionChanged;

#region Network Settings
        public string Address { get; set; } = "";
        public string Gateway { get; set; } = "";
        public string NetMask { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string MacAddress { get; set; } = "";
        public string Vlan { get; set; } = "";
#endregion

#region Camera State
        public string Pan { get; private set; } = "stop";
        public string Tilt { get; private set; } = "stop";
        public string Zoom { get; private set; } = "stop";
        public int? RecalledPreset { get; private set; }

        public IReadOnlyCollection<int> StoredPresets
        {
            get { lock (_lock) return _storedPresets.ToList(); }
        }

        /// <summary>
        /// Every command received while connected, in order.
        /// </summary>
        public IReadOnlyList<string> Received
        {
            get { lock (_lock) return _received.ToList(); }
        }

        /// <summary>
        /// Waits until the camera has received at least this many commands in all.
        /// </summary>
        public bool WaitForCommands(int count, int timeoutMilliseconds = 3000)
        {
            return SpinWait.SpinUntil(() =>
            {
                lock (_lock) return _received.Count >= count;
            }, timeoutMilliseconds);
        }

        public override string ToString()
        {
            return $"pan {Pan}, tilt {Tilt}, zoom {Zoom}, stored presets [{string.Join(",", StoredPresets)}], " +
                   $"recalled preset {RecalledPreset?.ToString() ?? "none"}";
        }
#endregion

        public ILogger? ClassLogger
        {
            get => _logger;
            set => _logger = value?.ForContext<RoboShotCameraStandIn>() ?? Log.Logger;
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(true));
            Reply("Welcome admin");
        }

        public void Disconnect()
        {
            IsConnected = false;
            ConnectionChanged?.Invoke(this, new ConnectionChangedEventArgs(false));
        }

        public Task SendAsync(string data)
        {
            if (!IsConnected)
            {
                throw new IOException("The camera's connection is closed");
            }

            var command = data.Trim();
            _logger.Debug("[{Device}]: Camera received [{Command}]", Hostname, command);
            // Counted as received only once its answer is given, so a waiter sees the new state.
            lock (_lock)
            {
                Reply(Answer(command.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
                _received.Add(command);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called under the lock: updates the state and returns the reply without its prompt.
        /// </summary>
        private string Answer(string[] words)
        {
            switch (words)
            {
                case ["network", "settings", "get"]:
                    return $"IP Address\t{Address}\r\nGateway\t{Gateway}\r\nNetmask\t{NetMask}\r\n" +
                           $"Hostname\t{Hostname}\r\nMAC Address\t{MacAddress}\r\nVLAN\t{Vlan}\r\nOK";
                case ["camera", "pan", "left" or "right" or "stop"]:
                    Pan = words[2];
                    return "OK";
                case ["camera", "tilt", "up" or "down" or "stop"]:
                    Tilt = words[2];
                    return "OK";
                case ["camera", "zoom", "in" or "out" or "stop"]:
                    Zoom = words[2];
                    return "OK";
                case ["camera", "preset", "store", var number] when int.TryParse(number, out var preset):
                    _storedPresets.Add(preset);
                    return "OK";
                case ["camera", "preset", "recall", var number] when int.TryParse(number, out var preset):
                    RecalledPreset = preset;
                    return "OK";
                default:
                    return "Syntax error: Unknown or incomplete command";
            }
        }

        /// <summary>
        /// Hands the reply to DataReceived on a background task, after every reply before it, as a
        /// socket's reads do.
        /// </summary>
        private void Reply(string text)
        {
            lock (_lock)
            {
                _delivery = _delivery.ContinueWith(
                    _ => DataReceived?.Invoke(this, new DataReceivedEventArgs(text + PROMPT)),
                    TaskScheduler.Default);
            }
        }
    }
}
