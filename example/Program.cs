// The host's part: loads the plugin as BepInEx does, joins a server from the menu, steps frames.
// Usage: host port [-nographics] [-press Escape|JoyButtonB|Jump seconds]
using System.Globalization;
using System.Reflection;
using BepInEx;
using UnityEngine;

var options = args.ToList();
// Remove drops the flag wherever it sits, before host and port are read by position.
if (options.Remove("-nographics"))
    SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Null;
string button = null;
float pressAt = 0f;
// -press takes the next two arguments; removing all three leaves host and port at 0 and 1, so "h
// 2456 -press Jump 1.5" becomes "h", "2456".
int press = options.IndexOf("-press");
if (press >= 0)
{
    button = options[press + 1];
    pressAt = float.Parse(options[press + 2], CultureInfo.InvariantCulture);
    options.RemoveRange(press, 3);
}

var plugins = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WelneDex.dll"));
var loader = new GameObject("BepInEx_Manager");
// AddComponent sends Awake at once, so each plugin is set up before the menu exists.
foreach (var type in plugins.GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin))))
    loader.AddComponent(type);

var menu = new GameObject("Main menu").AddComponent<FejdStartup>();
float start = Time.realtimeSinceStartup;
menu.JoinServer(new ServerJoinDataDedicated(options[0], ushort.Parse(options[1])));
// If the join made no active film, Find gives null, the loop is skipped and "No film." is printed.
var film = GameObject.Find("JalleDex join film");
var seen = new HashSet<Draw>();
while (film && Time.realtimeSinceStartup - start < 40f)
{
    if (button != null && Time.realtimeSinceStartup - start >= pressAt)
    {
        Console.WriteLine($"Pressing {button}.");
        ZInput.Press(button);
        button = null;
    }
    Engine.Step();
    // Add is false for an equal Draw, so a draw repeated each frame prints only once.
    foreach (var draw in Graphics.drawn.Where(seen.Add))
        Console.WriteLine($"Drew {draw.texture} at {draw.rect}, sRGBWrite {draw.sRGBWrite}, depth {draw.depth}");
    Graphics.drawn.Clear();
}
Console.WriteLine(film is null
    ? "No film."
    : $"Film gone after {Time.realtimeSinceStartup - start:0.0} s; GL.sRGBWrite is {GL.sRGBWrite}.");
