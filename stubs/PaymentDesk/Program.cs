/*
 * Stand-in for the desktop program whose payment screen is read and written; this machine has no
 * Windows desktop. It loads a screen file (screen.json beside it, or the path given as its first
 * argument): a list of top-level windows, topmost first, each a tree of controls. It publishes
 * them into the desktop folder named by STANDIN_DESKTOP (default: standin-desktop under the temp
 * folder) for the user32 and UI Automation stand-ins: <hwnd>.win (process id, owning thread id,
 * visible flag, z-order, title), <hwnd>.json (the control tree) and one <hwnd>-<n>.value file per
 * control with a value. It prints each value that changes and removes its windows when it exits.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

string desktop = Environment.GetEnvironmentVariable("STANDIN_DESKTOP") ?? Path.Combine(Path.GetTempPath(), "standin-desktop");
Directory.CreateDirectory(desktop);
JsonArray screen = JsonNode.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "screen.json")))!.AsArray();
int pid = Environment.ProcessId;
var published = new List<string>();
var fields = new Dictionary<string, string>();
var shownValues = new Dictionary<string, string>();
void Close(PosixSignalContext signal)
{
    published.ForEach(File.Delete);
    Environment.Exit(0);
}
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Close);
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Close);

void Publish(string name, string text)
{
    string path = Path.Combine(desktop, name);
    File.WriteAllText(path + ".tmp", text);
    File.Move(path + ".tmp", path, true);
    published.Add(path);
}

void PublishValues(JsonObject control, int hwnd)
{
    if (control["Value"] is JsonNode value)
    {
        string file = $"{hwnd}-{fields.Count + 1}.value";
        Publish(file, (string)value!);
        control["ValueFile"] = file;
        string path = Path.Combine(desktop, file);
        fields[path] = (string)control["AutomationId"]!;
        shownValues[path] = (string)value!;
    }
    foreach (JsonNode child in control["Children"]?.AsArray() ?? new JsonArray())
    {
        PublishValues(child!.AsObject(), hwnd);
    }
}

for (int z = 0; z < screen.Count; z++)
{
    JsonObject window = screen[z]!.AsObject();
    int hwnd = pid * 16 + z + 1;
    PublishValues(window, hwnd);
    Publish($"{hwnd}.json", window.ToJsonString());
    // The windows belong to the main thread, whose OS thread id on Linux is the process id.
    int visible = window["Visible"] is JsonNode shown && !(bool)shown ? 0 : 1;
    Publish($"{hwnd}.win", $"{pid} {pid} {visible} {z}\n{window["Title"]}\n");
}
Console.WriteLine($"PaymentDesk {pid}: {screen.Count} windows in {desktop}");

while (true)
{
    Thread.Sleep(100);
    foreach (var (file, automationId) in fields)
    {
        string value = File.ReadAllText(file);
        if (value != shownValues[file])
        {
            shownValues[file] = value;
            Console.WriteLine($"{automationId} = {value}");
        }
    }
}
