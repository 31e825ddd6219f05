/*
 * Holds a camera's network settings and the text buffer used for its replies. NetworkEventArgs
 * carries one copy of the six settings to event handlers. ThreadSafeStringBuilder puts a lock
 * around each StringBuilder call, so calls from different threads never run at the same time.
 * Network parses tab-separated "key, value" lines into six settings. Each setter raises a change
 * flag when the new value differs from the old one. ProcessNewData reads that flag and clears it
 * on return, so it reports only changes since its last call.
 */
using System.Text;

namespace RalleTia
{
    public class NetworkEventArgs
    {
        public string Address { get; internal set; } = "";
        public string Hostname { get; internal set; } = "";
        public string Gateway { get; internal set; } = "";
        public string NetMask { get; internal set; } = "";
        public string Vlan { get; internal set; } = "";
        public string MacAddress { get; internal set; } = "";
        public NetworkEventArgs()
        {
        }
    }

    /// <summary>
    /// Each member takes the lock for its own call only, so two calls in a row, such as ToString
    /// followed by Remove, are not one atomic step.
    /// </summary>
    internal class ThreadSafeStringBuilder
    {
        private readonly StringBuilder _stringBuilder = new StringBuilder();
        private readonly object _lockObject = new object();

        public void AppendLine(string value)
        {
            lock (_lockObject)
            {
                _stringBuilder.AppendLine(value);
            }
        }

        public void Append(string value)
        {
            lock (_lockObject)
            {
                _stringBuilder.Append(value);
            }
        }

        /// <summary>
        /// Returns the same instance so calls can be chained.
        /// </summary>
        public ThreadSafeStringBuilder Remove(int startIndex, int length)
        {
            lock (_lockObject)
            {
                _stringBuilder.Remove(startIndex, length);
                return this;
            }
        }

        public void Clear()
        {
            lock (_lockObject)
            {
                _stringBuilder.Clear();
            }
        }

        public int Length
        {
            get
            {
                lock (_lockObject)
                {
                    return _stringBuilder.Length;
                }
            }
            // As with StringBuilder, a shorter value cuts the text and a longer one pads it with
            // '\0' characters.
            set
            {
                lock (_lockObject)
                {
                    _stringBuilder.Length = value;
                }
            }
        }

        public override string ToString()
        {
            lock (_lockObject)
            {
                return _stringBuilder.ToString();
            }
        }
    }
}

namespace RalleTia.State
{
    public class Network
    {
        /// <summary>
        /// Set by any setter that receives a different value, and cleared only by reading
        /// ChangedSinceUpdate.
        /// </summary>
        private bool _changedSinceUpdate;

        internal Network()
        {
        }
        
        private string _address = "";
        public string Address
        {
            get => _address;
            internal set
            {
                if (!_address.Equals(value))
                {
                    _changedSinceUpdate = true;
                }
                // The value is stored even when it is equal, which only skips raising the change
                // flag.
                _address = value;
            }
        }

        private string _gateway = "";
        public string Gateway {
            get => _gateway;
            internal set
            {
                if (!_gateway.Equals(value))
                {
                    _changedSinceUpdate = true;
                }
                _gateway = value;
            }
        }

        private string _netMask = "";
        public string NetMask {
            get => _netMask;
            internal set
            {
                if (!_netMask.Equals(value))
                {
                    _changedSinceUpdate = true;
                }
                _netMask = value;
            }
        }

        private string _vlan = "";
        public string Vlan
        {
            get => _vlan;
            internal set
            {
                if(_vlan != value)
                {
                    _changedSinceUpdate = true;
                }
                _vlan = value;
            }
        }

        private string _hostName = "";
        public string Hostname
        {
            get => _hostName;
            internal set
            {
                if(_hostName != value)
                {
                    _changedSinceUpdate = true;
                }
                _hostName = value;
            }
        }

        private string _macAddress = "";
        public string MacAddress
        {
            get => _macAddress;
            internal set
            {
                if (_macAddress != value)
                {
                    _changedSinceUpdate = true;
                }
                _macAddress = value;
            }
        }

        /// <summary>
        /// Reading this clears the flag, so a second read with no setter call in between returns
        /// false.
        /// </summary>
        internal bool ChangedSinceUpdate
        {
            get
            {
                var before = _changedSinceUpdate;
                _changedSinceUpdate = false;
                return before;
            }
        }

        /// <summary>
        /// Lines without a tab are skipped. Keys missing from the data leave the current value as
        /// it is.
        /// </summary>
        internal bool ProcessNewData(string data)
        {
            var dict = new Dictionary<string, string>();
            foreach (var line in data.Split('\n'))
            {
                // The count of 2 splits only at the first tab, so any further tabs stay in the
                // value.
                var split = line.Split(new[] { '\t' }, 2);
                if (split.Length == 2)
                {
                    // Keys are uppercased so the lookups below ignore case, and Trim removes a
                    // trailing '\r'. For example, "Hostname\tcam1\r" is stored as key "HOSTNAME"
                    // with value "cam1". A key that appears twice keeps its last value.
                    dict[split[0].Trim().ToUpper()] = split[1].Trim();
                }
            }

            if (dict.TryGetValue("IP ADDRESS", out var address))
            {
                Address = address;
            }

            if (dict.TryGetValue("GATEWAY", out var gateway))
            {
                Gateway = gateway;
            }

            if (dict.TryGetValue("NETMASK", out var netMask))
            {
                NetMask = netMask;
            }

            // Extract Hostname
            if (dict.TryGetValue("HOSTNAME", out var hostName))
            {
                Hostname = hostName;
            }

            // Extract MAC Address
            if (dict.TryGetValue("MAC ADDRESS", out var macAddress))
            {
                MacAddress = macAddress;
            }

            if (dict.TryGetValue("VLAN", out var vlan))
            {
                Vlan = vlan;
            }
            
            // Returns true when any of the six setters above changed a value, and clears the flag
            // for the next call.
            return ChangedSinceUpdate;
        }
    }
}
