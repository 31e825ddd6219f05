// The maker's core interfaces, which are not published: written here with only the members that
// the driver uses.
using Serilog;

namespace Dorrorel_Core.Interfaces.Global
{
    /// <summary>
    /// A part whose log lines go to the logger it is handed. Null may be handed on.
    /// </summary>
    public interface IDorrorelLogger
    {
        ILogger? ClassLogger { get; set; }
    }
}

namespace Dorrorel_Core.Interfaces.Communications
{
    /// <summary>
    /// The text received from a link.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public string String { get; }

        public DataReceivedEventArgs(string data)
        {
            String = data;
        }
    }

    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; }

        public ConnectionChangedEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }

    /// <summary>
    /// A link to a device: connects, sends text and raises what it receives.
    /// </summary>
    public interface IDorrorelCommunication
    {
        bool IsConnected { get; }
        void Connect();
        void Disconnect();
        Task SendAsync(string data);
        event EventHandler<DataReceivedEventArgs>? DataReceived;
        event EventHandler<ConnectionChangedEventArgs>? ConnectionChanged;
    }
}

namespace Dorrorel_Core.Interfaces.Sources
{
    /// <summary>
    /// The controls of a PTZ camera source.
    /// </summary>
    public interface IDorrorelCamera
    {
        void Register();
        void Unregister();
        void Up();
        void Down();
        void Left();
        void Right();
        void PanStop();
        void ZoomIn();
        void ZoomOut();
        void ZoomStop();
        void SetPreset(byte presetNumber);
        void RecallPreset(byte presetNumber);
        void ClearPreset(byte presetNumber);
    }
}
