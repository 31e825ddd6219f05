/*
 * Drives a RoboShot-style camera by sending text commands through an IDorrorelCommunication and
 * matching the text replies it gets back. Incoming text goes into a shared buffer, which is cut
 * into segments at each "> " prompt. A segment with "Welcome" starts a read of the network
 * settings, and registration follows when that read succeeds. A segment with "OK" completes
 * whichever send is waiting at the time. A one-slot semaphore lets only one command or batch wait
 * for a reply at a time, because replies are not tied to the command that caused them. Each send
 * waits up to 2 s for "OK" and then pauses for WaitBetweenMessages. Unregister cancels every wait
 * that is still pending.
 */
using Serilog;
using System.Text.RegularExpressions;
using Dorrorel_Core.Interfaces.Communications;
using Dorrorel_Core.Interfaces.Global;
using Dorrorel_Core.Interfaces.Sources;

namespace RalleTia
{
    public class VaddioRoboShotDriver: IDorrorelCamera
    {
        /// <summary>
        /// Used as a regex pattern, but "&gt;" and the space are not metacharacters, so it matches
        /// literally.
        /// </summary>
        private const string REPLY_DELIMITER = "> ";
        public event EventHandler<NetworkEventArgs>? NetworkChanged;
        public State.Network Network { get; } = new State.Network();
        
#region Utilities
        /// <summary>
        /// Returns false when the network settings were not read.
        /// </summary>
        private async Task<bool> GetDeviceInfo()
        {
            // Passes isInitializing so it can be sent before IsRegistered is true. It returns the
            // whole reply segment that holds "OK".
            var ipProps = await SendCommand("network settings get", true);
            ProcessIp(ipProps);
            // An empty result means the command was not sent, was cancelled, timed out, or the
            // connection dropped.
            return ipProps != string.Empty;
        }
#endregion

#region Pan Control
        public async void Down()
        {
            await SendCommand("camera tilt down");
        }

        public async void Left()
        {
            await SendCommand("camera pan left");
        }

        public async void PanStop()
        {
            // Both stops run under a single semaphore hold, so no other command can slip in
            // between them. Each stop still waits for its own "OK".
            await SendCommands(new []{"camera pan stop","camera tilt stop"});
        }

        public async void Right()
        {
            await SendCommand("camera pan right");
        }

        public async void Up()
        {
            await SendCommand("camera tilt up");
        }
#endregion

#region Presets
        public void ClearPreset(byte presetNumber)
        {

        }

        public async void SetPreset(byte presetNumber)
        {
            ClassLogger.Debug("[{Device}]: Setting Preset to {Number}", this, presetNumber);
            // For example, 0 or 10 is logged and nothing is sent.
            if (presetNumber is < 1 or > 9)
            {
               ClassLogger.Information("[{Device}]: Preset number must be between 1 and 9", this);
               return; 
            }
            
            await SendCommand($"camera preset store {presetNumber}");
        }
        
        public async void RecallPreset(byte presetNumber)
        {
            ClassLogger.Debug("[{Device}]: Recalling Preset to {Number}", this, presetNumber);
            if (presetNumber is < 1 or > 9)
            {
                ClassLogger.Information("[{Device}]: Preset number must be between 1 and 9", this);
                return;
            }
            await SendCommand($"camera preset recall {presetNumber}");
        }
#endregion

#region ZOOM Control
        public async void ZoomIn()
        {
            await SendCommand("camera zoom in");
        }

        public async void ZoomOut()
        {
            await SendCommand("camera zoom out");
        }

        public async void ZoomStop()
        {
            await SendCommand("camera zoom stop");
        }
#endregion
        private void ProcessIp(string ipProps)
        {
            // Empty input gives no keys, so nothing changes and no event is raised.
            var changed = Network.ProcessNewData(ipProps);
            if (!changed)
            {
                return; // No Changes Found
            }
            SendIpUpdate();
        }
        
        private void SendIpUpdate()
        {
            // Copies the current values, so handlers get a copy that later parses do not change.
            var ipEvent = new NetworkEventArgs()
            {
                Address = Network.Address,
                Gateway = Network.Gateway,
                NetMask = Network.NetMask,
                Hostname = Network.Hostname,
                Vlan = Network.Vlan,
                MacAddress = Network.MacAddress
            };
            
            ClassLogger.Verbose("[{Device}]: IP Data Changed Sending Update {@Network}", this, ipEvent);
            NetworkChanged?.Invoke(this, ipEvent);
        }
        public ILogger ClassLogger
        {
            get => _classLogger;
            set
            {
                // A null value falls back to the global logger. The communication driver gets the
                // value exactly as it was passed, without this class's context.
                _classLogger = value?.ForContext<VaddioRoboShotDriver>() ?? Log.Logger;
                ((IDorrorelLogger)_communicationDriver).ClassLogger = value;
            }
        }

        private ILogger _classLogger = Log.Logger.ForContext<VaddioRoboShotDriver>();

        #region DataHandling
        
        private readonly object _receiveProcessLock = new();

        private readonly List<string> _messageDelimiters = new List<string>() { REPLY_DELIMITER };
        
        /// <summary>
        /// Delay in milliseconds after each "OK" before the semaphore is released to the next
        /// sender.
        /// </summary>
        public ushort WaitBetweenMessages { get; set; } = 20;
        
        // Buffer that builds the package of data while the parser looks for full messages
        private readonly ThreadSafeStringBuilder _receiveBuffer = new ThreadSafeStringBuilder();
        
        /// <summary>
        /// Initial and maximum count of 1 means one sender at a time. The "OK" handler completes
        /// whichever callback is subscribed, so two waiting senders could each receive the other's
        /// reply.
        /// </summary>
        private readonly SemaphoreSlim _messageInProgress = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Replaced in Register so a cancel from an earlier Unregister does not affect the new
        /// session.
        /// </summary>
        private CancellationTokenSource _cancelActivities = new CancellationTokenSource();

        /// <summary>
        /// Timer used to clear the buffer if it doesn't find an end token after 5 seconds of data
        /// </summary>
        private readonly System.Timers.Timer _resetBufferTimer = new System.Timers.Timer(5000) { AutoReset = false};
        
        /// <summary>
        /// Raised once for each segment that has "OK". TransmitMessage subscribes to it only while
        /// it waits.
        /// </summary>
        private event EventHandler<DataReceivedEventArgs>? CommandResponseTokenReceived;
        
        /// <summary>
        /// Callback to handle data as it is sent from a connection class through the protocol
        /// </summary>
        /// <param name="sender">Object initiating the callback</param>
        /// <param name="e">DataReceive Event containing the ByteBuffer representing the data Received</param>
        private void CommunicationDriverOnDataReceived(object? sender, DataReceivedEventArgs e)
        {
            // Returns the index just past each delimiter, sorted across all delimiters. For
            // example, "OK\r\n> ab" has "> " at index 4, so the result is [6].
            List<int> FindMessageEnds(string message)
            {
                var found = _messageDelimiters
                    .SelectMany(c => 
                        from Match match in Regex.Matches(message, c) select match.Index + match.Length)
                    .ToList();
                found.Sort();
                return found;
            }

            // Restarting the timer on every chunk means it fires only after 5 s pass with no new
            // data.
            _resetBufferTimer.Stop();
            _resetBufferTimer.Start();
            
            _receiveBuffer.Append(e.String);
            
            lock (_receiveProcessLock)
            {
                // Works on a snapshot, so text appended during parsing stays in the buffer after
                // the Remove below.
                var messageToProcess = _receiveBuffer.ToString();
                ClassLogger.Debug("[{Device}]: Received [{MessageLength}] bytes", this, messageToProcess.Length);
                
                
                ClassLogger.Verbose("-->[{MessageToProcess}]", messageToProcess);
                
                var messageEnds = FindMessageEnds(messageToProcess);
              
                // With no prompt yet, the partial reply stays buffered until more data arrives.
                if (messageEnds.Count == 0)
                {
                    ClassLogger.Debug("[{Device}]: Incomplete Message. Waiting for more", this);
                    return;
                }
                
                int previousEnd = 0;
                foreach (var index in messageEnds)
                {
                    
                    // Each segment runs from the previous end up to this end and includes its ">
                    // ". For example, ends [6, 12] give [0..6] and [6..12].
                    var parseable = messageToProcess[previousEnd..index];

                    
                    // The checks run in a fixed order. A segment with both "error" and "OK" counts
                    // as an error, so no waiting send is completed and that send times out.
                    if (parseable.Contains("Welcome"))
                    {
                        ClassLogger.Debug("-->And it was parsed as Welcome Message");
                        // Runs outside this handler and its lock, because GetDeviceInfo waits for
                        // a reply that only this handler can deliver.
                        Task.Run(async () =>
                        {
                            if (await GetDeviceInfo())
                            {
                                IsRegistered = true;
                            }
                        });
                    }
                    else if (parseable.Contains("error"))
                    {
                        ClassLogger.Debug("-->And it was parsed as Error Message");
                    }
                    else if (parseable.Contains("OK"))
                    {
                        ClassLogger.Debug("-->And it was parsed as a valid response Message");
                        CommandResponseTokenReceived?.Invoke(this, new DataReceivedEventArgs(parseable));
                    }
                    else
                    {
                        ClassLogger.Verbose("-->And it was parsed as a non valid message");
                    }
                    previousEnd = index;
                }

                // Drops every complete segment. Text after the last prompt is kept for the next
                // chunk.
                _receiveBuffer.Remove(0, previousEnd);
                if (_receiveBuffer.Length <= 0)
                {
                    _resetBufferTimer.Stop();
                }

                if (_receiveBuffer.Length > 0)
                {
                    ClassLogger.Debug("[{Device}]: Buffer not empty. Waiting for more", this);
                }
            }
        }

        #endregion
        
        private readonly IDorrorelCommunication _communicationDriver;
        public bool IsRegistered
        {
            get => _IsRegistered;
            // Raises Registered on every assignment, even when the value is the same.
            private set
            {
                _IsRegistered = value;
                ClassLogger.Debug("[{Device}]: Changing Registration to {State}", this, _IsRegistered);
                Registered?.Invoke(this, new RegisteredEventArgs() { IsRegistered = _IsRegistered });
            }
        }

        private bool _IsRegistered;
        public event EventHandler<RegisteredEventArgs>? Registered;
        
        /// <summary>
        /// Does nothing while connected. Connecting does not set IsRegistered; that happens later,
        /// when the Welcome message is handled.
        /// </summary>
        public void Register()
        {
            if (_communicationDriver.IsConnected)
            {
                return;
            }

            _cancelActivities = new CancellationTokenSource();
            ClassLogger.Debug("Registering to RoboShot Camera");
            _communicationDriver.Connect();
        }

        public void Unregister()
        {
            ClassLogger.Debug("[{Device}]: Unregistering from RoboShot Camera", this);
            // Cleared first so new sends are refused while the disconnect runs.
            IsRegistered = false;
            _communicationDriver.Disconnect();
            // Wakes callers blocked on the semaphore, the reply or the post-reply delay, so they
            // return empty instead of sending.
            _cancelActivities.Cancel();
        }
        
        /// <summary>
        /// Sends every message while holding the semaphore once. Replies are not collected, so the
        /// result is always empty.
        /// </summary>
        private async Task<string> SendCommands(string[] messages)
        {
            if (!IsRegistered)
            {
                ClassLogger.Warning("[{Device}]: Not Connected. Messages: [{@Message}] not sent", this, messages);
                return string.Empty;
            }

            try
            {
                // If the wait is cancelled, the method returns without holding the semaphore, so
                // nothing has to be released.
                await _messageInProgress.WaitAsync(_cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Messages}] not sent", this, messages);
                return string.Empty;
            }

            foreach (var message in messages)
            {
                await TransmitMessage(message);
            }
            
            _messageInProgress.Release();
            
            return string.Empty;
        }
        private async Task<string> SendCommand(string message, bool isInitializing = false)
        {
            // must be initializing for processing the welcome message or there are no events listening yet
            if (!IsRegistered && !isInitializing) 
            {
                ClassLogger.Warning("[{Device}]: Not Connected. Message: [{Message}] not sent", this, message);
                return string.Empty;
            }

            try
            {
                await _messageInProgress.WaitAsync(_cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                ClassLogger.Warning("[{Device}]: Operation Cancelled: [{Message}] not sent", this, message);
                return string.Empty;
            }

            // Holding the semaphore until the reply and delay are done keeps the next command from
            // being sent early.
            var result = await TransmitMessage(message);
            _messageInProgress.Release();
            return result;
        }

        /// <summary>
        /// Waits up to 2 seconds for an "OK" reply to this message, or until Unregister cancels
        /// activities.
        /// </summary>
        private async Task<string> TransmitMessage(string message)
        {
            var getMessageTask = new TaskCompletionSource<string>();
            // Cancelled either by Unregister or after 2000 ms, whichever comes first.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(_cancelActivities.Token);
            timeoutSource.CancelAfter(2000); // Safeguard Cancellation
            var timeout = new TaskCompletionSource<bool>();
            // Turns cancellation into a task so Task.WhenAny can race it against the reply.
            timeoutSource.Token.Register(() => timeout.SetResult(true)); 
            // Subscribes before sending, so a reply that comes back fast is not missed.
            CommandResponseTokenReceived += Callback;
            var messageTask = getMessageTask.Task;
            
            try
            {
                ClassLogger.Debug("[{Device}]: Sending message [{Message}]", this, message);
                await _communicationDriver.SendAsync(message);
            }
            catch (Exception e)
            {
                // Every failed send returns empty and leaves no callback subscribed.
                CommandResponseTokenReceived -= Callback;
                if (_cancelActivities.IsCancellationRequested)
                {
                    return string.Empty;
                }
                ClassLogger.Debug("[{Device}]: Error while sending message: {Error}", this, e.Message);
                return string.Empty;
            }

            var finished = await Task.WhenAny(messageTask, timeout.Task);
            // No reply is waited for past this point, so a late one is not handed to this callback.
            CommandResponseTokenReceived -= Callback;

            // Returns empty after a disconnect, even when a reply arrived.
            if (!_communicationDriver.IsConnected)
            {
                return string.Empty;
            }

            if (finished == timeout.Task)
            {
                ClassLogger.Warning("[{Device}] Timed Out waiting for response on message {Message}", this, message);
                return string.Empty;
            }
            
            try
            {
                // A cancel during the pause also returns empty, dropping the reply.
                await Task.Delay(WaitBetweenMessages,_cancelActivities.Token);
            }
            catch (OperationCanceledException)
            {
                return string.Empty;
            }
            // Safe to read without blocking, since messageTask is the task Task.WhenAny returned.
            return messageTask.Result;

            void Callback(object? c, DataReceivedEventArgs msg)
            {
                if (!msg.String.Contains("OK"))
                {
                    ClassLogger.Warning("[{Device}] Invalid Response Message", this);
                    return;
                }
                // SetResult may be called only once. Unsubscribing next keeps a second "OK" from
                // calling it again.
                getMessageTask.SetResult(msg.String);
                CommandResponseTokenReceived -= Callback;
            }
        }
        
        
        /// <summary>
        /// The driver subscribes to incoming data here. No connection is made until Register runs.
        /// </summary>
        public VaddioRoboShotDriver(IDorrorelCommunication communicationDriver)
        {
            ClassLogger.Debug("Constructing Vaddio RoboShot Driver", this);
            _communicationDriver = communicationDriver;
            _communicationDriver.DataReceived += CommunicationDriverOnDataReceived;
            _communicationDriver.ConnectionChanged += (sender, args) =>
            {
                ClassLogger.Debug("[{Device}]: Connection To Communications Adapter Changed to [{ConnectionStatus}]",
                    this,
                    args.IsConnected);
            };

            SetResetBufferTimer();
            return;

            void SetResetBufferTimer()
            {
                // After 5 s of silence with text still left over, the partial reply is thrown away
                // so it cannot be joined to the start of a later one.
                _resetBufferTimer.Elapsed += (_, _) =>
                {
                    ClassLogger.Verbose("[{Device}]: Buffer timer triggered", this);
                    if (_receiveBuffer.Length <= 0)
                    {
                        return;
                    }

                    ClassLogger.Information("[{Device}]: Buffer Timer Elapsed. Buffer not empty. Clearing Buffer",
                        this);
                    _receiveBuffer.Clear();
                };
            }
        }


        override public string ToString()
        {
            // This text fills the {Device} placeholder in the log messages: the hostname, or the
            // address when no hostname is set.
            return string.IsNullOrWhiteSpace(Network.Hostname) 
                ? Network.Address 
                : Network.Hostname;
        }
    }
    

    public class RegisteredEventArgs
    {
        /// <summary>
        /// Holds the value IsRegistered had when the Registered event was raised.
        /// </summary>
        public bool IsRegistered { get; internal set; }
    }
}
