/*
 * Drives the online menu: connecting to a game server, creating or joining a room, and then the
 * room lobby itself. Both pages are built once in _Ready and toggled by ShowConnect and ShowRoom.
 * Every server reply arrives through OnMessage, which switches pages, fills the public room list,
 * appends chat lines or sets the status. Buttons only send Msg requests; the screen redraws when
 * the server answers, mostly with "room", which ShowRoom rebuilds from Net.Room. The _syncing flag
 * and _afterConnect hold the state that sits between a request and its reply.
 */
using System;
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Net;

/// <summary>
/// Play online: connect, create a room or join one — and then the room itself, where the host
/// picks the settings, everyone says whether they're ready, and the host starts.
///
/// One screen, two pages, so there's no hand-off between "lobby" and "room" that could drop a
/// message in the gap.
/// </summary>
public partial class OnlineScreen : CanvasLayer
{
    /// <summary>
    /// Invoked by Back just before the screen frees itself, so the caller can show whatever screen
    /// comes next.
    /// </summary>
    public Action OnBack { get; set; }

    /// <summary>
    /// Only one of these is visible at a time; SetStatus and _Process check which one it is to
    /// decide where a status line goes.
    /// </summary>
    private Control _connectPage, _roomPage;
    private Label _status;

    // Connect page
    private LineEdit _name, _server, _roomName, _createPassword, _code, _joinPassword;
    /// <summary>
    /// Read only when a room is created; the room page has its own toggle, _roomPublic, for
    /// changing it later.
    /// </summary>
    private CheckButton _public;
    private VBoxContainer _roomList;

    // Room page
    private Label _roomTitle, _roomCode, _roomStatus, _watchers;
    private VBoxContainer _seats;
    private OptionButton _map, _alliance, _speed;
    private CheckButton _roomPublic;
    private RichTextLabel _chat;
    private LineEdit _say;
    private Button _ready, _start;

    /// <summary>Don't echo the host's settings back at it while we're applying them.</summary>
    private bool _syncing;

    /// <summary>Runs once as soon as the server has talked to us.</summary>
    private Action _afterConnect;

    /// <summary>
    /// Each entry is the value sent as RoomSettings.Speed, and the _speed dropdown lists them in
    /// this order, so an item's index is its index here.
    /// </summary>
    private static readonly int[] Speeds = { 20, 25, 27, 28 };

    private Net Net => global::Net.Instance;

    public override void _Ready()
    {
        Layer = 10;  // over whatever screen we came from

        // The root stops mouse input, so clicks don't fall through to the screen underneath.
        var root = Ui.Root(this);
        root.MouseFilter = Control.MouseFilterEnum.Stop;
        var backdrop = new ColorRect { Color = new Color(0.03f, 0.035f, 0.05f, 1) };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        root.AddChild(backdrop);

        // Horizontal scrolling is off, so a small window scrolls the panel vertically only.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        root.AddChild(scroll);

        var centre = new CenterContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        scroll.AddChild(centre);

        var column = new VBoxContainer();
        centre.AddChild(Ui.Margin(column, 16, 14));

        _connectPage = BuildConnectPage();
        _roomPage = BuildRoomPage();
        column.AddChild(_connectPage);
        column.AddChild(_roomPage);

        // Unsubscribed in _ExitTree; without that, Net would keep calling into a freed screen.
        Net.Received += OnMessage;

        // If we came back from a game, we're already in a room.
        if (Net.Room != null && Net.IsOnline) ShowRoom(); else ShowConnect();
    }

    /// <summary>
    /// Paired with the subscription in _Ready.
    /// </summary>
    public override void _ExitTree() => Net.Received -= OnMessage;

    /// <summary>«content» floats over the hall with the same treatment as every other page.</summary>
    private static PanelContainer Panel(Control content, float width)
    {
        // The width is a minimum only; the panel's height comes from its content.
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(width, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.Floating(Ui.Box(new Color(0.07f, 0.08f, 0.11f, 0.96f), 14, Ui.Edge, 1, pad: 24, padY: 18)));
        panel.AddChild(content);
        return panel;
    }

    private static LineEdit Field(string placeholder, string text = "", float width = 200)
        => new() { PlaceholderText = placeholder, Text = text, CustomMinimumSize = new Vector2(width, 32) };

    private static Control Labelled(string label, Control field)
    {
        var column = Ui.Column(3);
        column.AddChild(Ui.Label(label, "Caption"));
        column.AddChild(field);
        return column;
    }

    // ================================================================== connect & lobby

    private Control BuildConnectPage()
    {
        var column = Ui.Column(12);
        column.AddChild(Ui.Label("Play online", "Title", HorizontalAlignment.Center));

        var identity = Ui.Row(12);
        // An empty saved name falls back to "Monarch", the same fallback SaveIdentity passes to
        // Names.Clean.
        _name = Field("Your name", Settings.PlayerName.Length > 0 ? Settings.PlayerName : "Monarch", 220);
        // An empty saved URL means the default server; SaveIdentity writes "" when the field
        // matches DefaultServer, so the default can change between builds without a stale saved
        // copy.
        _server = Field("Server", Settings.ServerUrl.Length > 0 ? Settings.ServerUrl : DefaultServer, 320);
        identity.AddChild(Labelled("Name", _name));
        identity.AddChild(Labelled("Server", _server));
        identity.AddChild(Labelled(" ", Ui.Button("Connect", Connect)));
        column.AddChild(identity);

        _status = Ui.Label("", "Small");
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(_status);

        column.AddChild(Ui.Divider(false));

        var create = Ui.Row(12);
        _roomName = Field("Room name (optional)", "", 200);
        _createPassword = Field("Password (optional)", "", 170);
        _public = new CheckButton { Text = "List publicly", FocusMode = Control.FocusModeEnum.None };
        create.AddChild(Labelled("New room", _roomName));
        create.AddChild(Labelled(" ", _createPassword));
        create.AddChild(Labelled(" ", _public));
        create.AddChild(Labelled(" ", Ui.Button("Create room", Create, "Primary")));
        column.AddChild(create);

        var join = Ui.Row(12);
        _code = Field("ABCD", "", 90);
        // Codes are four characters long; the handler below upper-cases the text as it is typed
        // and puts the caret back where it was, because replacing Text would otherwise move it.
        _code.MaxLength = 4;
        _code.TextChanged += t => { int c = _code.CaretColumn; _code.Text = t.ToUpperInvariant(); _code.CaretColumn = c; };
        _joinPassword = Field("Password, if it has one", "", 200);
        join.AddChild(Labelled("Join with a code", _code));
        join.AddChild(Labelled(" ", _joinPassword));
        // The password is read when the button is pressed, not when the row is built.
        join.AddChild(Labelled(" ", Ui.Button("Join", () => Join(_code.Text, _joinPassword.Text))));
        column.AddChild(join);

        column.AddChild(Ui.Divider(false));

        var header = Ui.Row(12);
        header.AddChild(Ui.Label("Public rooms", "Heading"));
        header.AddChild(Ui.Spacer());
        // Only asks for the list; the reply comes back as a "rooms" message that ShowRoomList
        // draws.
        header.AddChild(Ui.Button("Refresh", () => Net.Send(new Msg("list"))));
        column.AddChild(header);

        _roomList = Ui.Column(4);
        column.AddChild(_roomList);

        var nav = Ui.Row(10);
        nav.AddChild(Ui.Button("Back", Back));
        column.AddChild(Ui.Spacer(false));
        column.AddChild(nav);

        return Panel(column, 760);
    }

    private static string DefaultServer
        => OS.IsDebugBuild() ? Net.LocalServer : "wss://play.example/ws";

    private void SaveIdentity()
    {
        Settings.PlayerName = Names.Clean(_name.Text, "Monarch");
        // Example: if the field holds DefaultServer plus trailing spaces, the trimmed text
        // matches, "" is saved, and the next launch shows DefaultServer again.
        Settings.ServerUrl = _server.Text.Trim() == DefaultServer ? "" : _server.Text.Trim();
        Settings.Save();
        // Net gets the cleaned name, not the raw field text.
        Net.PlayerName = Settings.PlayerName;
    }

    private void Connect()
    {
        // The name and server are saved before connecting, so whatever was typed is kept even if
        // the connection fails.
        SaveIdentity();
        Net.Connect(_server.Text.Trim());
    }

    /// <summary>Run «action» once the server has spoken to us — connecting first if we haven't.</summary>
    private void WhenConnected(Action action)
    {
        // Being connected is not enough: the action also waits for Net.Welcomed, because the
        // "welcome" message is what runs the stored action.
        if (Net.Conn is ServerConnection { Connected: true } && Net.Welcomed)
            action();
        else
        {
            // Only one action can wait; a second request before the welcome replaces the first.
            _afterConnect = action;
            // An existing connection that hasn't been welcomed yet is left alone; the stored
            // action runs when its welcome arrives.
            if (Net.Conn is not ServerConnection) Connect();
        }
    }

    /// <summary>Make a room and go straight to it.</summary>
    public void Create()
    {
        SaveIdentity();
        // The lambda reads the fields when it runs, which may be after the welcome, so edits made
        // while waiting are sent.
        WhenConnected(() => Net.Send(new Msg("create")
        {
            Name = _roomName.Text, Public = _public.ButtonPressed, Password = _createPassword.Text,
        }));
    }

    /// <summary>Join the room with «code». The code field and the public room list both come here.</summary>
    private void Join(string code, string password)
    {
        SaveIdentity();
        // Trims and upper-cases again here because the public room list also calls Join with codes
        // that never went through the code field.
        WhenConnected(() => Net.Send(new Msg("join") { Code = code.Trim().ToUpperInvariant(), Password = password }));
    }

    private void Back()
    {
        // Leaves the room first so the server doesn't keep a seat for a player who has gone.
        if (Net.IsOnline) Net.Leave();
        OnBack?.Invoke();
        QueueFree();
    }

    public override void _Process(double delta)
    {
        // Mirrors the connection's own status text while the connect page shows, but not while an
        // error (tinted Ui.Bad) is displayed, so errors stay readable until a non-error status
        // replaces them.
        if (_connectPage.Visible && Net.Conn is ServerConnection sc && _status.Modulate != Ui.Bad)
            _status.Text = sc.Status;
    }

    // ================================================================== messages

    private void OnMessage(Msg m)
    {
        switch (m.T)
        {
            case "welcome":
                // The stored action is cleared before it runs, so it runs at most once. With
                // nothing stored, a fresh connection asks for the public room list instead.
                if (_afterConnect is { } then) { _afterConnect = null; then(); }
                else Net.Send(new Msg("list"));
                break;

            case "rooms":
                // A missing list is drawn as an empty one, which shows the "no public rooms" line.
                ShowRoomList(m.Rooms ?? Array.Empty<RoomInfo>());
                break;

            case "error":
                // Goes to whichever page is visible, so errors show on the room page too.
                SetStatus(m.Error ?? "Something went wrong.", true);
                Audio.Play("deny");
                break;

            case "room":
                // Every room update redraws the whole room page from Net.Room.
                ShowRoom();
                break;

            case "chat":
                // Someone's words go after their colon, undecorated; anything without one is the room itself speaking.
                _chat.AppendText(m.From == null
                    ? $"\n[color=#{Ui.Hex(Ui.Muted)}]{Escape(m.Text)}[/color]"
                    : $"\n[b]{Escape(m.From)}:[/b] {Escape(m.Text)}");
                // Lines are prefixed with a newline, so the first one leaves a blank line at the
                // top.
                break;

            case "left":
            case "closed":
            case "kicked":
                // The connect page is shown before SetStatus, so the message lands on its status
                // line and not on the hidden room page.
                ShowConnect();
                // Only a plain "left" is shown as normal; "closed" and "kicked" are tinted as
                // errors, and a server-supplied text replaces the default wording.
                SetStatus(m.T == "kicked" ? "The host removed you from the room." : (m.Text ?? "You left the room."), m.T != "left");
                // Refreshes the public list, since the one on the connect page may be out of date
                // after time in a room.
                Net.Send(new Msg("list"));
                break;
        }
    }

    /// <summary>RichTextLabel reads "[" as a tag.</summary>
    private static string Escape(string s) => (s ?? "").Replace("[", "[lb]");

    private void SetStatus(string text, bool bad)
    {
        if (_connectPage.Visible) { _status.Text = text; _status.Modulate = bad ? Ui.Bad : Colors.White; }
        else { _roomStatus.Text = text; _roomStatus.Modulate = bad ? Ui.Bad : Colors.White; }
    }

    // ================================================================== connect page

    private void ShowRoomList(RoomInfo[] rooms)
    {
        // The old rows are cleared first, so a refresh replaces the list rather than adding to it.
        foreach (Node child in _roomList.GetChildren(false)) child.QueueFree();

        if (rooms.Length == 0)
        {
            _roomList.AddChild(Ui.Label("No public rooms right now. Create one!", "Small"));
            return;
        }

        foreach (RoomInfo r in rooms)
        {
            var row = Ui.Row(10);
            var name = Ui.Label(r.Name, "Value");
            name.CustomMinimumSize = new Vector2(200, 0);
            row.AddChild(name);
            // The player count is shown against a fixed four seats.
            row.AddChild(Ui.Label($"{r.Host} · {r.Map} · {r.Players}/4 playing{(r.Phase == "game" ? " · under way" : "")}{(r.Locked ? " · password" : "")}", "Small"));
            row.AddChild(Ui.Spacer());
            string code = r.Code;
            // Joining from the list uses whatever is typed in the join password field at the time
            // of the click.
            Button join = Ui.Button("Join", () => Join(code, _joinPassword.Text));
            // Rooms whose phase is "game" are listed but can't be joined from here.
            join.Disabled = r.Phase == "game";
            row.AddChild(join);
            _roomList.AddChild(row);
        }
    }

    // ================================================================== room page

    private void ShowConnect()
    {
        _connectPage.Visible = true;
        _roomPage.Visible = false;
    }

    private Control BuildRoomPage()
    {
        var column = Ui.Column(12);

        // Name and code.
        var header = Ui.Row(12);
        _roomTitle = Ui.Label("", "Title");
        header.AddChild(_roomTitle);
        header.AddChild(Ui.Spacer());
        var codeBox = Ui.Column(0);
        codeBox.AddChild(Ui.Label("Room code", "Caption", HorizontalAlignment.Right));
        _roomCode = Ui.Label("", "Title", HorizontalAlignment.Right);
        _roomCode.AddThemeColorOverride("font_color", Ui.Ink);
        codeBox.AddChild(_roomCode);
        header.AddChild(codeBox);
        // Copies the code from Net.Room, not from the label, and copies an empty string when there
        // is no room.
        header.AddChild(Ui.Button("Copy", () => { DisplayServer.ClipboardSet(Net.Room?.Code ?? ""); SetStatus("Code copied. Send it to your friends.", false); }));
        column.AddChild(header);

        // Kingdoms and settings.
        var body = Ui.Row(24);

        var seatsPanel = Ui.Column(8);
        seatsPanel.CustomMinimumSize = new Vector2(400, 0);
        seatsPanel.AddChild(Ui.Label("Kingdoms", "Heading"));
        _seats = Ui.Column(6);
        seatsPanel.AddChild(_seats);
        _watchers = Ui.Label("", "Small");
        seatsPanel.AddChild(_watchers);
        // I = -1 asks for no seat, which makes this player a spectator; the seat buttons send a
        // kingdom number instead.
        seatsPanel.AddChild(Ui.Button("Watch instead", () => Net.Send(new Msg("take") { I = -1 })));
        body.AddChild(seatsPanel);

        var settingsPanel = Ui.Column(8);
        settingsPanel.CustomMinimumSize = new Vector2(280, 0);
        settingsPanel.AddChild(Ui.Label("Settings", "Heading"));

        _map = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        // Dropdown indexes follow MapCatalog.All, which SendSettings and ShowRoom both rely on.
        foreach (MapDefinition m in MapCatalog.All) _map.AddItem(m.Name);
        _map.ItemSelected += _ => SendSettings();
        settingsPanel.AddChild(Labelled("Map", _map));

        _alliance = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        _alliance.AddItem("No alliances");
        // Item 0 is "no alliances" and item k pairs Red with kingdom k, so the selected index is
        // sent as Partner as it stands: choosing the third item sends Partner 2.
        for (int k = 1; k < 4; k++) _alliance.AddItem("Red and " + Ui.KingdomName(k) + " allied");
        _alliance.ItemSelected += _ => SendSettings();
        settingsPanel.AddChild(Labelled("Alliances", _alliance));

        _speed = new OptionButton { FocusMode = Control.FocusModeEnum.None };
        foreach (int s in Speeds) _speed.AddItem(Hud.SpeedLabel(s) + (s == Rules.DefaultSpeed ? " (normal)" : ""));
        _speed.ItemSelected += _ => SendSettings();
        settingsPanel.AddChild(Labelled("Game speed", _speed));

        _roomPublic = new CheckButton { Text = "Listed publicly", FocusMode = Control.FocusModeEnum.None };
        // Unlike the dropdowns, this is sent on its own as a "public" message, not as part of
        // SendSettings.
        _roomPublic.Toggled += on => { if (!_syncing) Net.Send(new Msg("public") { V = on ? 1 : 0 }); };
        settingsPanel.AddChild(_roomPublic);

        body.AddChild(settingsPanel);
        column.AddChild(body);

        // Chat.
        _chat = new RichTextLabel { BbcodeEnabled = true, ScrollFollowing = true, CustomMinimumSize = new Vector2(0, 120), FitContent = false };
        _chat.AddThemeStyleboxOverride("normal", Ui.Box(Ui.Sunken, 6, width: 0, pad: 10, padY: 6));
        column.AddChild(_chat);

        _say = Field("Say something…", "", 400);
        _say.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _say.TextSubmitted += t =>
        {
            // Blank or whitespace-only lines are not sent, but the field is cleared either way;
            // the text goes out untrimmed.
            if (t.Trim().Length > 0) Net.Send(new Msg("chat") { Text = t });
            _say.Clear();
        };
        column.AddChild(_say);

        _roomStatus = Ui.Label("", "Small");
        column.AddChild(_roomStatus);

        // Leave, be ready, start.
        var bottom = Ui.Row(10);
        // Leaving only sends a request; the page changes when the server replies with "left".
        bottom.AddChild(Ui.Button("Leave", () => Net.Send(new Msg("leave"))));
        bottom.AddChild(Ui.Spacer());
        _ready = new Button { Text = "Ready", ToggleMode = true, FocusMode = Control.FocusModeEnum.None };
        // Guarded by _syncing, because ShowRoom sets ButtonPressed from the server's state and
        // that must not be sent back as a new "ready".
        _ready.Toggled += on => { if (!_syncing) Net.Send(new Msg("ready") { V = on ? 1 : 0 }); };
        bottom.AddChild(_ready);
        _start = Ui.Button("Start game", () => Net.Send(new Msg("start")), "Primary");
        bottom.AddChild(_start);
        column.AddChild(bottom);

        return Panel(column, 760);
    }

    /// <summary>Send the whole set of settings. The server only accepts them from the host and in the lobby.</summary>
    private void SendSettings()
    {
        // Skipped during ShowRoom's own updates and for non-hosts, whose dropdowns are disabled
        // anyway.
        if (_syncing || !Net.IsHost) return;
        Net.Send(new Msg("settings")
        {
            Settings = new RoomSettings
            {
                MapId = MapCatalog.All[_map.Selected].Id,
                Partner = _alliance.Selected,
                Speed = Speeds[Mathf.Clamp(_speed.Selected, 0, Speeds.Length - 1)],
            },
        });
    }

    private void ShowRoom()
    {
        RoomView room = Net.Room;
        if (room == null) return;

        // Chat is cleared only when arriving from the connect page, so room updates during a stay
        // keep the conversation.
        if (!_roomPage.Visible) _chat.Clear();
        _connectPage.Visible = false;
        _roomPage.Visible = true;

        // Everything set between here and the end of the method comes from the server, so the
        // change handlers must not send it back.
        _syncing = true;
        _roomTitle.Text = room.Name;
        _roomCode.Text = room.Code;

        bool host = Net.IsHost;
        // -1 when this player has no seat, which means they are watching.
        int mine = Array.FindIndex(room.Slots, s => s.Id == Net.MyId);

        // The seat rows are rebuilt from scratch on every update.
        foreach (Node c in _seats.GetChildren(false)) c.QueueFree();
        foreach (SlotView slot in room.Slots)
        {
            var row = Ui.Row(10);
            row.AddChild(new ColorRect { Color = Ui.KingdomColour(slot.Kingdom), CustomMinimumSize = new Vector2(4, 26), MouseFilter = Control.MouseFilterEnum.Ignore });

            var name = Ui.Label(Ui.KingdomName(slot.Kingdom), "Value");
            name.CustomMinimumSize = new Vector2(70, 0);
            row.AddChild(name);

            bool human = slot.Id != null;
            // Empty seats (no Id) are computer players; human names are marked with "(host)" and,
            // when disconnected, "(away)".
            var who = Ui.Label(human ? $"{slot.Name}{(slot.Id == room.HostId ? " (host)" : "")}{(slot.Connected ? "" : " (away)")}" : "Computer", human ? "Value" : "Small");
            who.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(who);

            // The host is always ready by definition — saying so would just look like a bug.
            if (human && slot.Id != room.HostId)
                row.AddChild(Ui.Label(slot.Ready ? "Ready" : "Not ready", "Hotkey"));

            // Copied into a local so each button's lambda sends its own row's kingdom.
            int kingdom = slot.Kingdom;
            // Anyone can take a computer seat; only the host gets Remove, and never on their own
            // row.
            if (!human)
                row.AddChild(Ui.Button("Sit here", () => Net.Send(new Msg("take") { I = kingdom })));
            else if (host && slot.Id != Net.MyId)
                row.AddChild(Ui.Button("Remove", () => Net.Send(new Msg("kick") { I = kingdom }), "Flat"));

            _seats.AddChild(row);
        }

        _watchers.Text = room.Spectators.Length > 0 ? "Watching: " + string.Join(", ", room.Spectators) : "";

        _map.Selected = Array.FindIndex(MapCatalog.All, m => m.Id == room.Settings.MapId);
        _alliance.Selected = room.Settings.Partner;
        // A speed not found in Speeds shows as the first option instead of an empty selection.
        _speed.Selected = Math.Max(0, Array.IndexOf(Speeds, room.Settings.Speed));
        _roomPublic.ButtonPressed = room.IsPublic;

        // Non-hosts see the settings but can't change them.
        _map.Disabled = _alliance.Disabled = _speed.Disabled = !host;
        _roomPublic.Disabled = !host;

        var mySlot = mine >= 0 ? room.Slots[mine] : null;
        // The Ready toggle is for seated players other than the host; the host gets Start instead.
        _ready.Visible = !host && mySlot != null;
        _ready.ButtonPressed = mySlot?.Ready ?? false;
        _start.Visible = host;

        _roomStatus.Text = host
            ? "You're the host: choose the settings and start when everyone's ready."
            : mySlot == null ? "You're watching. Sit at a free kingdom to play." : "Waiting for the host to start.";
        // Resets any error tint left over from an earlier status.
        _roomStatus.Modulate = Colors.White;

        // Cleared only after all the controls are updated, so none of the changes above were sent
        // back to the server.
        _syncing = false;
    }
}
