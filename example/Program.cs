// The example does the Unity host's part for the game in src/: it builds the two scenes and the prefabs,
// runs two copies of the game (players A and B) in this process and takes typed commands, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Holds every copy of the game and runs them all on one clock. World.Current decides which copy
/// the stubbed Unity and Photon calls act on, so it must be set before any call meant for one copy.
/// </summary>
public class Host
{
    /// <summary>
    /// Seconds of game clock per frame. At 0.02, each second of wait is 50 frames.
    /// </summary>
    const float FrameTime = 0.02f;
    const string Help = "commands: A|B type TEXT, enter, create, join NAME, leave, start, time 0|1|2, fade 0|1, word on|off, repeat on|off; wait SECONDS; show";

    /// <summary>
    /// The copies, keyed by the letter that starts a command.
    /// </summary>
    readonly Dictionary<string, World> _copies = new Dictionary<string, World>();
    /// <summary>
    /// Templates that each built scene receives as roomListing, playerListing and textPrefab.
    /// </summary>
    readonly RoomListing _roomRow;
    readonly PlayerListing _playerRow;
    readonly GameObject _wordRow;
    readonly StringBuilder _out = new StringBuilder();

    public static void Main()
    {
        var host = new Host();
        Console.WriteLine(Help);
        // Reads until end of input and prints what each command wrote. A blank line splits to one
        // empty word, so it is reported as an unknown command.
        for (string line; (line = Console.ReadLine()) != null;) Console.Write(host.Do(line));
    }

    /// <summary>One copy of the game for each letter of COPIES.</summary>
    public Host(string copies = "AB")
    {
        // Clears the server's static rooms and clients, so a Host made after another starts with
        // nothing.
        PhotonNetwork.Reset();
        // The prefabs belong to no copy, so they never run.
        World.Current = null;
        _roomRow = Row<RoomListing>("Room", (row, text) => row.text = text);
        _playerRow = Row<PlayerListing>("Player", (row, text) => row.text = text);
        _wordRow = new GameObject("Word");
        _wordRow.AddComponent<Text>();
        // Builders must be registered before any load, because a copy builds its scene at the end
        // of its frame by calling Scenes[index].
        SceneManager.Scenes[0] = BuildLobby;
        SceneManager.Scenes[1] = BuildMatch;
        foreach (var name in copies.Select(c => c.ToString()))
        {
            // Current must be the new copy before LoadScene, which only marks a pending scene on
            // World.Current. Nothing is built until that copy's first frame ends.
            World.Current = _copies[name] = new World();
            SceneManager.LoadScene(0);
        }
        // The first frames load the lobby, connect and join the lobby.
        for (var i = 0; i < 4; i++) Tick();
    }

    /// <summary>
    /// Makes a template row with a Text component and lets wire attach that Text to the listing.
    /// With World.Current null, the row joins no copy.
    /// </summary>
    static T Row<T>(string name, Action<T, Text> wire) where T : Component, new()
    {
        var row = new GameObject(name);
        var listing = row.AddComponent<T>();
        wire(listing, row.AddComponent<Text>());
        return listing;
    }

    /// <summary>Runs one command and one frame of both copies, and returns what it printed.</summary>
    public string Do(string line)
    {
        _out.Clear();
        // Splits into at most three parts, so typed text keeps its spaces: "A type TWO WORDS"
        // gives A, type and TWO WORDS.
        var words = line.Trim().Split(' ', 3);
        // The end is set half a frame early, so rounding in the summed clock cannot add a frame.
        // For example, wait 1 runs 50 ticks here, and the closing tick makes 51.
        if (words[0] == "wait" && words.Length == 2 && double.TryParse(words[1], out var seconds))
            for (var end = Time.timeAsDouble + seconds - FrameTime / 2; Time.timeAsDouble < end;) Tick();
        else if (words[0] == "show")
        {
            // Its frame comes first, so what a copy sent in the last frame has reached the other.
            Tick();
            foreach (var copy in _copies) Show(copy.Key, copy.Value);
            return _out.ToString();
        }
        else if (_copies.TryGetValue(words[0], out var world) && words.Length > 1)
        {
            // Sets the copy that Photon, Input and newly created objects refer to while the
            // command runs.
            World.Current = world;
            Command(world, words[1], words.Length > 2 ? words[2] : "");
        }
        else
            _out.AppendLine("unknown command: " + line + "\n" + Help);
        // Every command, valid or not, ends with one frame so its effects are handled, such as a
        // queued key press.
        Tick();
        return _out.ToString();
    }

    void Command(World world, string verb, string arg)
    {
        // rooms is null outside the lobby scene. The lambdas that use it run only after Click
        // finds a visible target, and the match scene has none of these names.
        var rooms = Find(world, "Lobby")?.GetComponent<Rooms>();
        switch (verb)
        {
            // With no focused field, the text is dropped and no message is printed.
            case "type": world.Focused?.Type(arg); break;
            // GetKeyUp sees the key only during the next frame, which clears it at its end.
            case "enter": world.PressKey(KeyCode.Return); break;
            case "create": Click(world, "Create", () => rooms.OnClick_CreateRoom()); break;
            case "leave": Click(world, "Leave", () => rooms.OnClick_LeaveRoom()); break;
            case "start": Click(world, "Start", () => rooms.OnClick_StartGame()); break;
            case "join":
                // Picks the first room row whose label ends with ", NAME". If no row matches, row
                // is null and Click reports "not on the screen".
                var row = world.Objects().FirstOrDefault(g => g.name == "Room" && g.GetComponent<Text>().text.EndsWith(", " + arg));
                Click(world, row, () => row.GetComponent<RoomListing>().OnClick_Button());
                break;
            case "time" when arg == "0" || arg == "1" || arg == "2":
                // Sets the slider value as a drag would, then calls SlidTime directly, because the
                // stub slider raises no change event.
                Click(world, "Time", () => { rooms.time.value = int.Parse(arg); rooms.SlidTime(); });
                break;
            case "fade" when arg == "0" || arg == "1":
                Click(world, "Fade", () => { rooms.fade.value = int.Parse(arg); rooms.SlidFade(); });
                break;
            case "word" when arg == "on" || arg == "off":
                // The target is the box's Check child, which is built inactive, so the box can be
                // clicked only while that child is active. Setting isOn to its current value
                // raises no change.
                Click(world, rooms?.notWord.transform.GetChild(0).gameObject, () => rooms.notWord.isOn = arg == "on");
                break;
            case "repeat" when arg == "on" || arg == "off":
                Click(world, rooms?.repeatWord.transform.GetChild(0).gameObject, () => rooms.repeatWord.isOn = arg == "on");
                break;
            default: _out.AppendLine(("unknown command: " + verb + " " + arg).Trim() + "\n" + Help); break;
        }
    }

    void Tick()
    {
        // Advances the shared clock once before any copy runs, so every copy sees the same time
        // within one tick.
        Time.deltaTime = FrameTime;
        Time.timeAsDouble += FrameTime;
        foreach (var world in _copies.Values) world.Frame();
    }

    static GameObject Find(World world, string name) => world.Objects().FirstOrDefault(g => g.name == name);

    /// <summary>The top-most canvas: the last active root, drawn over the others.</summary>
    static GameObject Top(World world) => world.Roots.LastOrDefault(r => r.activeSelf);

    /// <summary>
    /// Finds the name anywhere in the copy; a hidden or covered object is still rejected by the
    /// overload below.
    /// </summary>
    void Click(World world, string name, Action click) => Click(world, Find(world, name), click);

    /// <summary>Clicks only what the player can see.</summary>
    void Click(World world, GameObject target, Action click)
    {
        // The target must be active and inside the top root's tree. While InRoom is active, the
        // Lobby buttons beneath it are rejected.
        if (target != null && target.activeInHierarchy && Top(world).Tree().Contains(target)) click();
        else _out.AppendLine("not on the screen");
    }

    /// <summary>Each visible label with its text, each visible check box, and each alphabet letter no longer white.</summary>
    void Show(string copy, World world)
    {
        // Walks the top root in tree order and skips inactive objects.
        foreach (var g in Top(world).Tree().Where(g => g.activeInHierarchy))
        {
            var text = g.GetComponent<Text>();
            var toggle = g.GetComponent<Toggle>();
            // Letters print their colour with two decimals in the invariant culture, so red prints
            // as 1.00,0.00,0.00; white letters print nothing. A check box prints only while its
            // Check child is active, which matches what Click accepts.
            if (g.name == "Letter" && text.color != Color.white)
                _out.AppendLine(FormattableString.Invariant($"{copy} Letter {text.text}: {text.color.r:0.00},{text.color.g:0.00},{text.color.b:0.00}"));
            else if (text != null && g.name != "Letter")
                _out.AppendLine($"{copy} {g.name}: {text.text}");
            else if (toggle != null && toggle.transform.GetChild(0).gameObject.activeInHierarchy)
                _out.AppendLine($"{copy} {g.name}: {(toggle.isOn ? "on" : "off")}");
        }
    }

    /// <summary>
    /// Parents the node first, then sets its active state. Under an inactive root, no component
    /// wakes yet.
    /// </summary>
    static GameObject Node(GameObject parent, string name, bool active = true)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent.transform);
        node.SetActive(active);
        return node;
    }

    static Text Label(GameObject parent, string name, string text)
    {
        var label = Node(parent, name).AddComponent<Text>();
        label.text = text;
        return label;
    }

    static InputField Field(GameObject parent, string name)
    {
        // The field object is named NAME+"Field", and its text lives in a child label named NAME,
        // which is the label Show prints.
        var field = Node(parent, name + "Field").AddComponent<InputField>();
        field.textComponent = Label(field.gameObject, name, "");
        return field;
    }

    static Toggle CheckBox(GameObject parent, string name)
    {
        var toggle = Node(parent, name).AddComponent<Toggle>();
        Node(toggle.gameObject, "Check", false);
        return toggle;
    }

    /// <summary>Scene 0: the lobby, and the in-room panel drawn over it.</summary>
    void BuildLobby()
    {
        var lobby = new GameObject("Lobby");
        // Both roots stay inactive while their fields are wired, so Rooms wakes only at the end,
        // with every reference set. InRoom is created after Lobby, so Top picks it whenever it is
        // active.
        lobby.SetActive(false);
        var inRoom = new GameObject("InRoom");
        inRoom.SetActive(false);
        var rooms = lobby.AddComponent<Rooms>();
        rooms.inputField = Field(lobby, "RoomName");
        // Rooms keeps a private _roomName; reflection points it at the same Text that the
        // room-name field edits.
        typeof(Rooms).GetField("_roomName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(rooms, rooms.inputField.textComponent);
        Label(lobby, "Create", "Create").gameObject.AddComponent<Button>();
        rooms.content = Node(lobby, "Rooms").transform;
        rooms.roomListing = _roomRow;
        rooms.inRoomCanvas = inRoom;
        rooms.playerContent = Node(inRoom, "Players").transform;
        rooms.playerListing = _playerRow;
        // Time and Fade are built inactive, so their commands are rejected until something
        // activates them.
        rooms.time = Node(inRoom, "Time", false).AddComponent<Slider>();
        rooms.threeFive = Label(inRoom, "Minutes", "3");
        rooms.fade = Node(inRoom, "Fade", false).AddComponent<Slider>();
        rooms.onOff = Label(inRoom, "Fading", "On");
        rooms.notWord = CheckBox(inRoom, "NotWord");
        rooms.notWordLabel = Label(inRoom, "NotWordLabel", "Game over on a non-word");
        rooms.repeatWord = CheckBox(inRoom, "RepeatWord");
        rooms.repeatWordLabel = Label(inRoom, "RepeatWordLabel", "Game over on a repeated word");
        rooms.startButtonText = Label(inRoom, "Start", "...");
        rooms.startButtonText.gameObject.AddComponent<Button>();
        Label(inRoom, "Leave", "Leave").gameObject.AddComponent<Button>();
        lobby.SetActive(true);
    }

    /// <summary>Scene 1: the match.</summary>
    void BuildMatch()
    {
        var match = new GameObject("Match");
        // Stays inactive until every Play field is set, as in the lobby.
        match.SetActive(false);
        var play = match.AddComponent<Play>();
        play.countdown = Label(match, "Countdown", "");
        play.myTimerText = Label(match, "MyClock", "");
        play.oppTimerText = Label(match, "OpponentClock", "");
        var alphabet = Node(match, "Alphabet");
        // Builds 26 labels, all named Letter, in alphabet order; Show tells them apart by their
        // text.
        play.alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".Select(c => Label(alphabet, "Letter", c.ToString())).ToArray();
        play.inputField = Field(match, "Entry");
        play.scrollview = Node(match, "Words");
        play.textPrefab = _wordRow;
        // Starts hidden, along with the Reason label under it.
        play.gameOverPanel = Node(match, "GameOver", false);
        play.gameOverReason = Label(play.gameOverPanel, "Reason", "");
        match.SetActive(true);
    }
}
