// The example host, written for this project: does Unity's part for BridgeScreen on the engine stand-in. It builds
// the screen from the project's UXML and table, runs frames at the screen's frame rate, and takes input from
// standard input, one command a line, applied between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

string bin = AppContext.BaseDirectory;
// As in a Unity build, the driver folder stands beside the data folder.
Application.dataPath = Path.Combine(bin, "Bridge_Data");
// The table is loaded before the components are added, because AddComponent runs Awake and
// OnEnable straight away.
LocalizationSettings.LoadStringTable(Path.Combine(bin, "Assets", "Localization", "Bridge.csv"));
// Commands write to these same device instances, and each frame end clears what they changed
// during that frame.
Mouse.current = new Mouse();
Keyboard.current = new Keyboard();

var gameObject = new GameObject("Bridge");
// The UXML is not cloned here; the document clones it the first time rootVisualElement is read,
// then keeps that root.
gameObject.AddComponent<UIDocument>().visualTreeAsset = new VisualTreeAsset(Path.Combine(bin, "Assets", "UI", "Bridge.uxml"));
gameObject.AddComponent<BridgeScreen>();
// This is the cached root, so commands look up the same elements the screen was built on.
VisualElement root = gameObject.GetComponent<UIDocument>().rootVisualElement;

var commands = new BlockingCollection<string>();
// A blocking ReadLine here never holds up frames; at end of input the queue is marked complete.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Add(line);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double waitUntil = 0, nextFrame = 0;
bool running = true;
// The loop runs until quit, or until input has ended, the queue is empty and any pending wait has
// passed.
while (running && !(commands.IsCompleted && clock.Elapsed.TotalSeconds >= waitUntil))
{
    // Every queued command is applied before this frame, but a wait stops the batch, so the
    // commands after it land in a later frame.
    while (running && clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out string line))
        running = Apply(line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries));
    EngineLoop.Frame();
    // Frames follow a fixed grid from the start rather than from the last frame, so a slow frame
    // is made up without drift; at 60 fps each step is about 16.7 ms.
    nextFrame += 1.0 / Application.targetFrameRate;
    double ahead = nextFrame - clock.Elapsed.TotalSeconds;
    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
}
// This destroys every component, so each MonoBehaviour gets OnDisable and then OnDestroy.
UnityEngine.Object.Destroy(gameObject);

// Returns false only for quit; bad input prints a message and the loop goes on.
bool Apply(string[] words)
{
    if (words.Length == 0) return true;
    float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
    // Any name other than q or e means Escape.
    ButtonControl Key(string name) => name == "q" ? Keyboard.current.qKey : name == "e" ? Keyboard.current.eKey : Keyboard.current.escapeKey;
    // Q gives null for an unknown name; throwing ArgumentException instead sends it to the catch
    // below.
    T Named<T>(string name) where T : VisualElement => root.Q<T>(name) ?? throw new ArgumentException("no such element: " + name);
    try
    {
        switch (words[0])
        {
        case "click": Named<VisualElement>(words[1]).SendEvent(new ClickEvent()); break;
        case "press":
            // A single coordinate makes at[1] throw IndexOutOfRangeException, which is also
            // caught.
            string[] at = words[2].Split(' ');
            PointerInput.Press(Named<VisualElement>(words[1]), new Vector2(float.Parse(at[0], CultureInfo.InvariantCulture), float.Parse(at[1], CultureInfo.InvariantCulture)));
            break;
        case "move": PointerInput.Move(new Vector2(Number(1), Number(2))); break;
        case "release": PointerInput.Release(); break;
        // Without text the field is cleared; setting the value it already has sends no
        // ChangeEvent.
        case "type": Named<TextField>(words[1]).value = words.Length > 2 ? words[2] : ""; break;
        // Deltas add up within a frame and are zeroed when it ends.
        case "mouse": Mouse.current.delta.Add(new Vector2(Number(1), Number(2))); break;
        case "scroll": Mouse.current.scroll.Add(new Vector2(0f, Number(1))); break;
        case "lmb": Mouse.current.leftButton.Set(words[1] == "down"); break;
        // Down then up in one frame: wasPressedThisFrame and wasReleasedThisFrame are both true,
        // and the key ends up released.
        case "key": Key(words[1]).Set(true); Key(words[1]).Set(false); break;
        case "focus": Application.isFocused = words[1] == "on"; break;
        // Later commands wait this many seconds from now while frames keep running.
        case "wait": waitUntil = clock.Elapsed.TotalSeconds + Number(1); break;
        case "show": Show(root); Console.WriteLine($"cursor {Cursor.lockState} visible {Cursor.visible}"); break;
        case "quit": return false;
        default: Console.WriteLine("unknown command: " + words[0]); break;
        }
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
    {
        Console.WriteLine(e.Message);
    }
    return true;
}

// Named elements, and unnamed labels by their class.
void Show(VisualElement element)
{
    string classes = string.Join(" ", element.GetClasses());
    // An unnamed element that is not a Label prints nothing, but its children are still visited.
    if (element.name != null || element is Label)
    {
        string text = element is TextElement t ? $" \"{t.text}\"" : element is TextField f ? $" \"{f.value}\"" : "";
        // An unnamed label with class title prints as ".title"; "disabled" marks any element that
        // is not enabled in the hierarchy.
        Console.WriteLine($"{element.name ?? "." + classes} {element.GetType().Name}{text} [{classes}]{(element.enabledInHierarchy ? "" : " disabled")}");
    }
    foreach (VisualElement child in element.Children()) Show(child);
}
