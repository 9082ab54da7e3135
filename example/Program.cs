// The host's part that the Unity engine plays for the game: loads the scene, delivers input,
// runs the frames and shows the screen as text. One command a line; the end of input quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// Disposing the host closes the score server's listener, whether the loop ends by end of input or
// by quitting.
using (var host = new Host())
{
    // This first screen shows the state after the constructor's first frame, before any command
    // has run.
    Console.WriteLine(host.Screen());
    // The loop stops once Application.Quit has set Engine.Quitting.
    while (!Engine.Quitting)
    {
        var line = Console.ReadLine();
        // ReadLine gives null at end of input. Application.Quit then saves the preferences, and
        // the break keeps a null command away from Run.
        if (line == null)
        {
            Application.Quit();
            break;
        }
        Console.WriteLine(host.Run(line));
    }
}

/// <summary>
/// The scene the scripts expect, built as a Unity scene would hold it, and the typed commands
/// that play it.
/// </summary>
public sealed class Host : IDisposable
{
    public readonly PlayerController Player;
    public readonly MainMenu Menu;
    public readonly Slider Sensitivity;
    public readonly Camera Camera;
    public readonly Transform CowEye;
    private readonly ScoreServer server;
    private readonly CapsuleCollider playerCollider;
    private readonly AudioSource slideAudio;
    private readonly Goal goal;
    private readonly DeathPlane deathPlane;
    private readonly TMP_InputField nameField;
    /// <summary>
    /// Every text made through Text is added here in creation order, and Screen prints the active
    /// ones in that order.
    /// </summary>
    private readonly List<TextMeshProUGUI> texts = new List<TextMeshProUGUI>();
    /// <summary>
    /// These are the objects whose activeness Screen reports, listed in the order it prints them.
    /// </summary>
    private readonly GameObject[] panels;

    /// <summary>Starts the score server on a free loopback port, then loads the scene and runs its first frame.</summary>
    public Host()
    {
        // Binding port 0 lets the system pick a free port. The listener is stopped once the port
        // is read, so the score server's HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        server = new ScoreServer(address);
        // Reset empties GameObject.All, so it has to run before any Make. Objects made earlier
        // would be dropped from every frame.
        Engine.Reset();

        Make("Floor").AddComponent<Collider>();
        var player = Make("Player");
        Player = player.AddComponent<PlayerController>();
        playerCollider = player.AddComponent<CapsuleCollider>();
        playerCollider.height = 1;
        player.AddComponent<Rigidbody>();
        player.AddComponent<AudioSource>();
        // Make adds the offset to the parent's position. With the player at the origin, the camera
        // sits at (0, 0.5, 0) and keeps that offset as the player moves.
        Camera = Make("Camera", player, new Vector3(0, 0.5f, 0)).AddComponent<Camera>();
        slideAudio = Make("SlideAudio", player).AddComponent<AudioSource>();
        slideAudio.volume = 0;
        var hud = Make("HUD");

        var menu = Make("Menu");
        Menu = menu.AddComponent<MainMenu>();
        var settings = Make("Settings", menu);
        // While settings is inactive, the slider under it is inactive in the hierarchy, and Run
        // rejects the sensitivity command.
        settings.SetActive(false);
        Sensitivity = Make("Sensitivity", settings).AddComponent<Slider>();
        var controls = Make("Controls", menu);
        // Each name must match a non-public instance field of the target. GetField gives null for
        // any other name, and calling SetValue on that null throws a NullReferenceException.
        Set(Menu, ("settings", settings), ("controls", controls), ("sensitivitySlider", Sensitivity));

        var prompt = Make("NamePrompt");
        var setName = prompt.AddComponent<SetName>();
        var namePanel = Make("NamePanel", prompt);
        namePanel.SetActive(false);
        var board = Make("Scoreboard");
        var scoreboard = board.AddComponent<Scoreboard>();
        var scorePanel = Make("ScorePanel", board);
        scorePanel.SetActive(false);
        var loading = Make("Loading", scorePanel);
        var results = Make("Results", scorePanel);
        nameField = Make("Name", namePanel).AddComponent<TMP_InputField>();
        Set(setName, ("ui", namePanel), ("hintText", Text("Hint", namePanel)), ("inputField", nameField), ("scoreboard", scoreboard));
        // The url ends in "scores", which is the only path where the score server answers a POST
        // with anything but 404.
        Set(scoreboard, ("ui", scorePanel), ("player", Player), ("loading", loading), ("results", results),
            ("timeText", Text("Times", results)), ("speedText", Text("Speeds", results)), ("error", Text("Error", scorePanel)),
            ("setName", setName), ("url", address + "scores"));

        goal = Make("Goal", null, new Vector3(0, 0, 50)).AddComponent<Goal>();
        deathPlane = Make("DeathPlane", null, new Vector3(0, -20, 0)).AddComponent<DeathPlane>();
        CowEye = Make("CowEye", null, new Vector3(3, 1, 10)).AddComponent<CowEye>().transform;
        Make("EventSystem").AddComponent<EventSystem>();

        // Numbers are boxed as float (0.2f, 2f) because FieldInfo.SetValue throws an
        // ArgumentException when a double is given for a float field.
        Set(Player, ("runningMat", new PhysicsMaterial("Running")), ("slidingMat", new PhysicsMaterial("Sliding")),
            ("arialMult", 0.2f), ("timeIntoSlide", 0.2f), ("timeOutOfSlide", 0.4f), ("slidingHeight", 0.5f),
            ("velocityText", Text("Velocity", hud)), ("groundedText", Text("Grounded", hud)), ("angleText", Text("Angle", hud)),
            ("timerText", Text("Timer", hud)), ("distanceBetweenSteps", 2f), ("steps", Clips("Step1", "Step2")),
            ("landing", Clips("Landing")), ("jump", Clips("Jump")), ("slideAudio", slideAudio), ("slideMaxVolumeAt", 10f),
            ("setName", setName), ("scoreboard", scoreboard));
        panels = new[] { menu, settings, controls, namePanel, scorePanel, loading, results };
        // This first frame calls Start on every behaviour made above.
        Engine.Frame();
    }

    public void Dispose() => server.Dispose();

    /// <summary>Carries out one command, runs one frame (or those waited for) and shows the screen.</summary>
    public string Run(string line)
    {
        // Splitting at the first space only keeps the arguments together: "move 0 1" gives the
        // command "move" and rest "0 1".
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        // Parses the i-th space-separated word of rest in the invariant culture. move and look
        // need two numbers, sensitivity and wait need one, and a missing or unparsable word
        // throws.
        float Number(int i) => float.Parse(rest.Split(' ')[i], CultureInfo.InvariantCulture);
        var frames = 1;
        // The menu's buttons and slider can only be clicked while they show.
        var menuShows = Menu.gameObject.activeInHierarchy;
        // A case whose when guard is false falls through to default, which returns without running
        // a frame.
        switch (words[0])
        {
            case "start" when menuShows:
                Menu.ClickStart();
                break;
            case "settings" when menuShows:
                Menu.ClickSettings();
                break;
            case "exit" when menuShows:
                Menu.ClickExit();
                // Exit returns before any frame runs or the screen is built.
                return "Bye";
            case "sensitivity" when Sensitivity.gameObject.activeInHierarchy:
                Sensitivity.value = Number(0);
                Menu.UpdateSensitivity();
                break;
            case "move":
                Player.OnMove(Context(new Vector2(Number(0), Number(1))));
                break;
            case "look":
                Player.OnLook(Context(new Vector2(Number(0), Number(1))));
                break;
            case "jump":
                Player.OnJump(Context(1f));
                break;
            case "slide":
                // "on" gives 1, which ReadValueAsButton reads as pressed. Any other word gives 0,
                // a release.
                Player.OnSlide(Context(rest == "on" ? 1f : 0f));
                break;
            case "reset":
                Player.OnReset(Context(1f));
                break;
            case "goal":
                // SendMessage calls OnTriggerEnter on the goal's behaviours with the player's
                // collider, as if the player had entered the trigger. It reaches them only while
                // the goal is active.
                goal.gameObject.SendMessage("OnTriggerEnter", playerCollider);
                break;
            case "fall":
                deathPlane.gameObject.SendMessage("OnTriggerEnter", playerCollider);
                break;
            // Typing replaces the whole field text. It works only while the field shows and is the
            // event system's selected object.
            case "type" when nameField.gameObject.activeInHierarchy && EventSystem.current.currentSelectedGameObject == nameField.gameObject:
                nameField.text = rest;
                break;
            case "enter":
                // The key stays in Input.Pressed until the end of the next frame, so GetKeyDown
                // sees it during exactly one frame.
                Engine.Press(KeyCode.Return);
                break;
            case "wait":
                // Seconds become 20 ms frames: "wait 1.5" runs 75 frames. "wait 0.005" rounds to 0
                // and is raised to 1 frame.
                frames = Math.Max(1, (int)Math.Round(Number(0) / Engine.FrameTime));
                break;
            default:
                return "Not now, or unknown: the README lists the commands";
        }
        for (var i = 0; i < frames; i++)
        {
            Engine.Frame();
        }
        // Zeroing the look after the frames means the next frames see no further mouse movement.
        if (words[0] == "look")
        {
            // The mouse moved for one frame only.
            Player.OnLook(Context(Vector2.zero));
        }
        return Screen();
    }

    /// <summary>The open panels, the texts that show, the sounds since the last call and where the camera and the cow eye face.</summary>
    public string Screen()
    {
        var screen = new StringBuilder($"Panels: {string.Join(", ", panels.Where(p => p.activeInHierarchy).Select(p => p.name))}\n");
        foreach (var text in texts.Where(t => t.gameObject.activeInHierarchy))
        {
            // Trailing newlines are dropped, and later lines are indented four spaces under the
            // [name] tag.
            screen.Append($"[{text.name}] {text.text.TrimEnd('\n').Replace("\n", "\n    ")}\n");
        }
        if (nameField.gameObject.activeInHierarchy)
        {
            // The underscore marks the end of the typed text, so an empty field still shows.
            screen.Append($"[Name] {nameField.text}_\n");
        }
        // Only the player's own AudioSource is listed. Clearing it afterwards means each screen
        // shows just the sounds since the previous call, while the slide sound shows only as a
        // volume.
        var sounds = Player.GetComponent<AudioSource>().played;
        screen.Append($"Sounds: {string.Join(", ", sounds.Select(s => s.name))}\nSlide volume: {slideAudio.volume:0.00}\n");
        sounds.Clear();
        screen.Append($"Player at {Player.transform.position}\nCamera faces {Facing(Camera.transform)}, cow eye faces {Facing(CowEye)}");
        return screen.ToString();
    }

    private static string Facing(Transform t) =>
        $"yaw {t.eulerAngles.y:0.0}, pitch {Mathf.DeltaAngle(0, t.eulerAngles.x):0.0}";

    /// <summary>
    /// The value is a Vector2 for move and look, or 1f or 0f for buttons, matching the casts in
    /// CallbackContext.
    /// </summary>
    private static InputAction.CallbackContext Context(object value) => new InputAction.CallbackContext(value);

    private static GameObject Make(string name, GameObject parent = null, Vector3 position = default)
    {
        var made = new GameObject(name);
        // The parent is set before the position so that the position setter stores the offset
        // relative to the parent.
        made.transform.parent = parent?.transform;
        made.transform.position = (parent?.transform.position ?? Vector3.zero) + position;
        return made;
    }

    private TextMeshProUGUI Text(string name, GameObject parent)
    {
        var text = Make(name, parent).AddComponent<TextMeshProUGUI>();
        texts.Add(text);
        return text;
    }

    /// <summary>
    /// These clips carry only a name, which is what Screen prints when one is played.
    /// </summary>
    private static AudioClip[] Clips(params string[] names) => names.Select(n => new AudioClip { name = n }).ToArray();

    /// <summary>Sets serialized fields as the scene file would.</summary>
    private static void Set(object target, params (string Field, object Value)[] fields)
    {
        foreach (var (field, value) in fields)
        {
            // NonPublic without Public means public fields are never found here.
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }
    }
}
