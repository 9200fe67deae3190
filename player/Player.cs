using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The host's part: starts a program from its first scene, runs the frame loop, and passes the
/// user's input from stdin, one command a line. End of input quits.
/// </summary>
public static class Player
{
    static readonly Dictionary<string, string> s_FirstScenes = new Dictionary<string, string>
    {
        { "GSPro", "Bootstrap" },
        { "LanteVio", "LanteVio" },
        { "VirtualSimulator", "VirtualSimulator" }
    };

    static int Main(string[] args)
    {
        if (args.Length == 0 || !s_FirstScenes.ContainsKey(args[0]))
        {
            Console.Error.WriteLine("usage: Player GSPro [ShotGenerator] | LanteVio | VirtualSimulator");
            return 2;
        }
        string dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Velsalio", args[0]);
        Start(args[0], args.Length > 1 && args[1] == "ShotGenerator", dataPath);

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string read;
            while ((read = Console.ReadLine()) != null)
            {
                lines.Add(read);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!lines.IsCompleted)
        {
            Engine.RunFrame();
            if (lines.TryTake(out string line))
            {
                if (line.Trim() == "quit")
                {
                    break;
                }
                string output = Execute(line);
                if (output != null)
                {
                    Console.WriteLine(output);
                }
            }
            Thread.Sleep(15);
        }
        Engine.Quit();
        return 0;
    }

    /// <summary>
    /// Registers the scenes and starts the program (GSPro, LanteVio or VirtualSimulator).
    /// </summary>
    public static void Start(string program, bool shotGenerator, string persistentDataPath)
    {
        Scenes.Register(shotGenerator);
        Engine.Start(s_FirstScenes[program], persistentDataPath, typeof(Player).Assembly.GetName().Version.ToString(3));
    }

    /// <summary>
    /// Runs one input command; returns what it prints, or null.
    /// </summary>
    public static string Execute(string line)
    {
        string[] words = line.Trim().Split(' ', 3);
        string name = words.Length > 1 ? words[1] : string.Empty;
        string argument = words.Length > 2 ? words[2] : string.Empty;
        switch (words[0])
        {
            case "":
                return null;
            case "show":
                return Show();
            case "key":
                Engine.PressKey(Enum.Parse<KeyCode>(name));
                return null;
            case "ble":
                DorvoRixBluetooth.Notify(name);
                return null;
            case "click":
            case "type":
            case "toggle":
            case "hover":
            case "leave":
            case "select":
                break;
            default:
                return "unknown command: " + words[0];
        }

        var target = GameObject.Find(name);
        if (target == null)
        {
            return "no active object named " + name;
        }
        var eventData = new PointerEventData(EventSystem.current);
        switch (words[0])
        {
            case "click":
                var button = target.GetComponent<Button>();
                if (button == null || !button.enabled || !button.interactable)
                {
                    return name + " can't be clicked";
                }
                button.onClick.Invoke();
                break;
            case "type":
                var field = target.GetComponent<TMP_InputField>();
                if (field == null)
                {
                    return name + " is not an input field";
                }
                EventSystem.current?.SetSelectedGameObject(target);
                field.text = argument;
                break;
            case "toggle":
                var toggle = target.GetComponent<Toggle>();
                if (toggle == null)
                {
                    return name + " is not a toggle";
                }
                toggle.isOn = argument == "on";
                break;
            case "hover":
                target.GetComponent<IPointerEnterHandler>()?.OnPointerEnter(eventData);
                break;
            case "leave":
                target.GetComponent<IPointerExitHandler>()?.OnPointerExit(eventData);
                break;
            case "select":
                EventSystem.current?.SetSelectedGameObject(target);
                break;
        }
        return null;
    }

    /// <summary>
    /// The screen: its size, then each active object that shows something.
    /// </summary>
    static string Show()
    {
        var screen = new StringBuilder($"screen {Screen.width}x{Screen.height}");
        string selected = EventSystem.current?.currentSelectedGameObject?.name;
        if (selected != null)
        {
            screen.Append(", selected " + selected);
        }
        foreach (var gameObject in Engine.Objects().Where(o => o.activeSelf))
        {
            var parts = new List<string>();
            var field = gameObject.GetComponent<TMP_InputField>();
            var dropdown = gameObject.GetComponent<TMP_Dropdown>();
            var text = gameObject.GetComponent<TMP_Text>();
            if (field != null)
            {
                parts.Add($"input \"{field.text}\" {field.textComponent?.color}");
            }
            else if (dropdown != null)
            {
                parts.Add($"caption \"{dropdown.captionText?.text}\" options [{string.Join(", ", dropdown.options.Select(o => o.text))}]");
            }
            else if (text != null)
            {
                parts.Add($"text {text.color} \"{text.text.TrimEnd('\n').Replace("\n", "\n    ")}\"");
            }
            var button = gameObject.GetComponent<Button>();
            if (button != null)
            {
                parts.Add(button.enabled && button.interactable ? "button" : "button (disabled)");
            }
            var toggle = gameObject.GetComponent<Toggle>();
            if (toggle != null)
            {
                parts.Add(toggle.isOn ? "toggle on" : "toggle off");
            }
            var image = gameObject.GetComponent<Image>();
            if (image != null)
            {
                parts.Add("image " + image.color);
            }
            var rawImage = gameObject.GetComponent<RawImage>();
            if (rawImage != null)
            {
                parts.Add("texture " + (rawImage.texture?.name ?? "none"));
            }
            var rect = gameObject.GetComponent<RectTransform>();
            if (rect != null)
            {
                parts.Add($"size {rect.sizeDelta.x}x{rect.sizeDelta.y}");
            }
            if (parts.Count > 0)
            {
                screen.Append($"\n{gameObject.name}: {string.Join("; ", parts)}");
            }
        }
        return screen.ToString();
    }
}
