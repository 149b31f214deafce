/*
 * Runs the chat app without a renderer. Start builds the scene objects, the row prefab, the server
 * and the host's own client, then logs in the Moderator; Main then reads commands, passes each to
 * Handle and prints Screen after every line. Handle turns each command into a call on the shared
 * GameStateInterface instance, or posts "name: text" as that user's chat entry, and then advances
 * simulated time through Run. Start must run before Handle or Screen, because both read objects it
 * creates. Users are found by name through ID, and connection ids count up from 0, where 0 is the
 * host's local client.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;

// the start: what unity's scene and mirror's host would set up, done in code; then typed lines from standard input
public class Program
{
  /// <summary>
  /// Replaced on every Start, so each test that calls Start gets a new app; Screen reads its
  /// message view.
  /// </summary>
  public static HyperChatController app;
  public static TMP_Text barText;
  /// <summary>
  /// The next connection id to hand out; Start resets it to 0 so that the first Connect is the
  /// host's local player.
  /// </summary>
  static int nextConnectionID;

  public static void Main() {
    Start();
    Console.WriteLine(Screen());
    for (string line; (line = Console.ReadLine()) != null;) {
      // A failing command is printed and the loop continues, so one bad line does not end the
      // session; the screen is still printed after it.
      try { Handle(line); } catch (Exception e) { Console.WriteLine("error: " + e.Message); }
      Console.WriteLine(Screen());
    }
  }

  public static void Start() {
    // Clears the scene, the prefabs and the time before anything is built, so a second Start, as
    // each test does, begins from nothing.
    EngineLoop.Reset();
    NetworkServer.connections.Clear();
    nextConnectionID = 0;

    GameObject entry = Prefab("Chat Entry");
    ChatViewController row = entry.AddComponent<ChatViewController>();
    row.userImage = entry.AddComponent<Image>();
    row.text = entry.AddComponent<TMP_Text>();
    Resources.prefabs["Chat Entry"] = entry;

    app = new GameObject("App").AddComponent<HyperChatController>();
    app.messageView = new GameObject("Message View").AddComponent<MessageViewController>();
    app.messageView.content = new GameObject("Content").transform;
    app.messageView.content.parent = app.messageView.transform;

    GameObject bar = new GameObject("Connecting Bar");
    bar.AddComponent<Animator>();
    // Five seconds between attempts; the reconnect test expects the countdown to start at 5.
    bar.AddComponent<ConnectingBarController>().secondsBetweenConnectionAttempts = 5;
    GameObject label = new GameObject("Status Text");
    label.transform.parent = bar.transform;
    barText = label.AddComponent<TMP_Text>();

    // the server, then the moderator's local client
    NetworkServer.active = true;
    NetworkClient.isConnected = true;
    // The accessor is built outside the scene and then instantiated, so only the clone takes part
    // in frames; Init is called on that clone.
    UnityEngine.Object.Instantiate(Prefab("DatabaseAccessor").AddComponent<DatabaseAccessor>()).Init();
    new GameObject("Game State").AddComponent<GameStateInterface>();
    // One frame (0.1 / 0.1 rounds to 1) runs the new components' Start methods before Connect uses
    // GameStateInterface.instance.
    Run(0.1f);
    Connect();
    // This frame runs Player.Start, which sets app.localPlayer; Init needs it to send the user.
    Run(0.1f);
    app.Init(new User("Moderator", Color.black, UserType.Mod));
    // Ten frames at the 0.1-second step.
    Run(1);
  }

  public static void Handle(string line) {
    GameStateInterface state = GameStateInterface.instance;
    string[] words = line.Split(' ');
    // Everything after the first word, trimmed: for "ann: hi there", words[0] is "ann:" and rest
    // is "hi there".
    string rest = line.Substring(words[0].Length).Trim();
    // Every command is followed by one simulated second (10 frames), unless it is wait, which sets
    // its own duration.
    float seconds = 1;
    switch (words[0]) {
      // A new user gets a fixed blue and the Standard type; CmdSetUser runs at once, because
      // commands are plain calls here.
      case "join": Connect().CmdSetUser(new User(rest, new Color(0.2f, 0.4f, 0.8f), UserType.Standard)); break;
      case "leave":
        // The player object goes at the end of the frame, then the connection and the user are
        // dropped; an unknown name makes ID throw, and Main prints the error.
        int id = ID(rest);
        UnityEngine.Object.Destroy(NetworkServer.connections[id].identity.gameObject);
        NetworkServer.connections.Remove(id);
        state.DisconnectUser(id);
        break;
      case "move":
        state.UpdateUserRoom(ID(words[1]), int.Parse(words[2]));
        // Only the local player's RpcUpdateView redraws, so this refreshes the screen only when
        // the moved user is the Moderator.
        NetworkServer.connections[ID(words[1])].identity.GetComponent<Player>().RpcUpdateView();
        break;
      case "addrooms": state.CmdAddRooms(int.Parse(rest)); break;
      case "rooms": state.ListRooms(); break;
      case "breakout": state.Breakout(int.Parse(rest)); break;
      case "endbreakout": state.EndBreakout(); break;
      case "all": state.SendToAllRooms(new ChatEntry(rest, state.userLookup[ID("Moderator")], 0)); break;
      case "summarize": state.SummarizeRoom(int.Parse(rest)); break;
      case "summarizetest": state.SummarizeTest(); break;
      case "propagate": state.Propagate(); break;
      case "topic": state.IncrementTopic(); break;
      case "round": state.IncrementRound(); break;
      case "disconnect": NetworkClient.isConnected = false; break;
      case "connect": NetworkClient.isConnected = true; break;
      // "wait 14" runs 140 frames and nothing else.
      case "wait": seconds = float.Parse(rest); break;
      default:
        // Any other line must have the form "name: message".
        if (!words[0].EndsWith(":")) { throw new ArgumentException("unknown line: " + line); }
        state.AddChatEntry(rest, ID(words[0].TrimEnd(':')));
        break;
    }
    Run(seconds);
  }

  // the bar's text, then each row of the chat view
  public static string Screen() {
    return "[" + barText.text + "]\n" + string.Join("\n", app.messageView.content.GetComponentsInChildren<ChatViewController>().Select(c => c.text.text));
  }

  // frames for the given simulated seconds, each pausing for awaited replies
  static void Run(float seconds) {
    // The frame count is seconds / deltaTime, rounded: 1 second at 0.1 gives 10 frames. Rounding
    // stops float error from adding or dropping a frame.
    for (int i = 0; i < Math.Round(seconds / Time.deltaTime); i++) { EngineLoop.Frame(1000); }
  }

  static GameObject Prefab(string name) {
    GameObject g = new GameObject(name);
    // Taken out of the scene, the object misses frames and Find and serves only as a template;
    // Instantiate's copy joins the scene.
    GameObject.scene.Remove(g);
    return g;
  }

  // a new connection with its player object; the first is the host's own client
  static Player Connect() {
    GameObject g = new GameObject("Player");
    NetworkIdentity identity = g.AddComponent<NetworkIdentity>();
    Player player = g.AddComponent<Player>();
    // Only the first connection is local, since the host's own client has connection 0.
    identity.isLocalPlayer = nextConnectionID == 0;
    identity.connectionToClient = new NetworkConnection { connectionId = nextConnectionID++, identity = identity };
    // Registered by id so that leave and move in Handle can reach the player through
    // NetworkServer.connections.
    NetworkServer.connections[identity.connectionToClient.connectionId] = identity.connectionToClient;
    GameStateInterface.instance.ConnectUser(identity.connectionToClient);
    return player;
  }

  static int ID(string name) {
    // Returns the first user whose name matches; with duplicate names the lookup's order decides,
    // and with no match First throws InvalidOperationException.
    return GameStateInterface.instance.userLookup.First(o => o.Value.username == name).Key;
  }
}
