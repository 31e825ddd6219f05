// The caller's part: creates the camera's link (here the camera's stand-in from stubs/) and the
// driver on it, registers, and drives the camera through each control.
using RalleTia;
using Serilog;
using Stubs;

var camera = new RoboShotCameraStandIn
{
    Address = "127.0.0.1",
    Gateway = "127.0.0.1",
    NetMask = "255.0.0.0",
    Hostname = "roboshot-standin",
    MacAddress = "02:00:00:00:00:01",
    Vlan = "0"
};
var driver = new VaddioRoboShotDriver(camera)
{
    ClassLogger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger()
};

var registered = new TaskCompletionSource();
driver.NetworkChanged += (_, network) => Console.WriteLine(
    $"NetworkChanged: address {network.Address}, gateway {network.Gateway}, netmask {network.NetMask}, " +
    $"hostname {network.Hostname}, MAC {network.MacAddress}, VLAN {network.Vlan}");
driver.Registered += (_, args) =>
{
    Console.WriteLine($"Registered: {args.IsRegistered}");
    if (args.IsRegistered)
    {
        registered.TrySetResult();
    }
};

driver.Register();
await registered.Task.WaitAsync(TimeSpan.FromSeconds(10));
Console.WriteLine($"Driver: {driver}");

Step("Left", driver.Left);
Step("Right", driver.Right);
Step("Up", driver.Up);
Step("Down", driver.Down);
Step("PanStop", driver.PanStop, 2);
Step("ZoomIn", driver.ZoomIn);
Step("ZoomOut", driver.ZoomOut);
Step("ZoomStop", driver.ZoomStop);
Step("SetPreset 3", () => driver.SetPreset(3));
Step("RecallPreset 3", () => driver.RecallPreset(3));

var before = camera.Received.Count;
driver.SetPreset(10);
Console.WriteLine($"SetPreset 10: {camera.Received.Count - before} commands sent to the camera");

Console.WriteLine($"Camera state: {camera}");
driver.Unregister();
Console.WriteLine($"Connected: {camera.IsConnected}");

// Calls a control, waits until the camera has answered its commands, and prints the camera's state.
void Step(string name, Action control, int commands = 1)
{
    var expected = camera.Received.Count + commands;
    control();
    if (!camera.WaitForCommands(expected))
    {
        throw new TimeoutException($"The camera did not answer {name}");
    }
    Console.WriteLine($"{name}: camera {camera}");
}
