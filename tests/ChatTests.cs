/*
 * xUnit tests that feed command lines through the example Program and check the printed screen,
 * the chat log and the user list. Each test runs Program.Start again, which resets a shared static
 * scene, so parallel test runs are turned off for the assembly. The OpenAIStandIn fixture starts a
 * python server on a free loopback port and points OPENAI_API_URL at it, so the summary tests get
 * replies without the network.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// starts the openai stand-in on a free loopback port for the summary tests
public class OpenAIStandIn : IDisposable
{
  Process server;

  public OpenAIStandIn() {
    // Port 0 lets the OS choose a free port; the listener stops so that the python server can bind
    // to it.
    TcpListener free = new TcpListener(IPAddress.Loopback, 0);
    free.Start();
    int port = ((IPEndPoint)free.LocalEndpoint).Port;
    free.Stop();
    string root = AppContext.BaseDirectory;
    // Walks up from the build output to the folder that holds Chat.csproj, where the script sits
    // under stubs.
    while (!File.Exists(Path.Combine(root, "Chat.csproj"))) { root = Path.GetDirectoryName(root); }
    server = Process.Start("python3", $"\"{Path.Combine(root, "stubs", "openai_stand_in.py")}\" {port}");
    Environment.SetEnvironmentVariable("OPENAI_API_URL", $"http://127.0.0.1:{port}/v1/chat/completions");
    // Polls up to 100 times, 100 ms apart (about ten seconds), until the server accepts a
    // connection; if it never does, the constructor returns anyway.
    for (int i = 0; i < 100; i++) {
      try { new TcpClient("127.0.0.1", port).Dispose(); return; } catch (SocketException) { Thread.Sleep(100); }
    }
  }

  /// <summary>
  /// Ends the server process when the test class is done.
  /// </summary>
  public void Dispose() { server.Kill(); }
}

public class ChatTests : IClassFixture<OpenAIStandIn>
{
  GameStateInterface state { get { return GameStateInterface.instance; } }

  /// <summary>
  /// Each call starts from a new Start, and every line adds one simulated second.
  /// </summary>
  static string Run(params string[] lines) {
    Program.Start();
    foreach (string line in lines) { Program.Handle(line); }
    return Program.Screen();
  }

  User UserNamed(string name) { return state.GetUserList().First(u => u.username == name); }

  [Fact]
  public void JoinAndChatShowEscapedRowsInTheUsersColour() {
    string screen = Run("join ann", "ann: hi <b>there</b>");
    // Each '<' in user text becomes <noparse><</noparse>, so TextMeshPro does not read it as a
    // tag, while the name stays in bold.
    Assert.EndsWith("\n<b>ann:</b> hi <noparse><</noparse>b>there<noparse><</noparse>/b>", screen);
    Assert.Equal(UserNamed("ann").GetColor(), Program.app.messageView.content.GetComponentInChildren<ChatViewController>().userImage.color);
  }

  [Fact]
  public void LeaveDropsTheUser() {
    Run("join ann", "join bob", "leave bob");
    Assert.DoesNotContain(state.GetUserList(), u => u.username == "bob");
    Assert.Contains(state.GetUserList(), u => u.username == "ann");
  }

  [Fact]
  public void AddedRoomsAreListedToTheModerator() {
    string screen = Run("join ann", "ann: hi", "addrooms 2", "rooms");
    // Room 0 holds 3 users (the Moderator, ann and the Global Observer) and 1 message, ann's "hi".
    Assert.Contains("ROOMS LIST\n -Room 0: 3 users, 1 messages\n -Room 1: 0 users, 0 messages\n -Room 2: 0 users, 0 messages", screen);
  }

  [Fact]
  public void BreakoutSpreadsUsersEvenlyWithAWelcomeAndAnObserverPerRoom() {
    // breakout 0 keeps only room 0 and posts nothing.
    Run("join ann", "join bob", "join cy", "join dan", "breakout 0");
    Assert.Equal(new[] { 0 }, state.rooms);
    Assert.Empty(state.chatLog);
    Program.Handle("breakout 2");
    // Repeating the call still leaves two Standard users and one observer per room; observers are
    // keyed -1000 - room, so room 1's is -1001.
    Program.Handle("breakout 2");  // again, without endbreakout
    foreach (int room in new[] { 1, 2 }) {
      Assert.Equal(2, state.GetUserList().Count(u => u.room == room && u.userType == UserType.Standard));
      Assert.Equal($"Room Observer {room}", state.userLookup[-1000 - room].username);
      Assert.Contains(state.chatLog, c => c.room == room && c.message == $"Welcome to Chat Room {room}");
    }
    Assert.Equal(0, UserNamed("Moderator").room);
  }

  [Fact]
  public void EndBreakoutBringsEveryoneBackAndRemovesObservers() {
    Run("join ann", "join bob", "breakout 2", "endbreakout");
    Assert.All(state.GetUserList(), u => Assert.Equal(0, u.room));
    Assert.Equal(new[] { "Global Observer" }, state.GetUserList().Where(u => u.userType == UserType.System).Select(u => u.username));
  }

  [Fact]
  public void MovedModeratorSeesTheNewRoom() {
    string screen = Run("join ann", "ann: hi", "breakout 1", "move Moderator 1");
    // After the move, only room 1's welcome is shown; ann's "hi" stays behind in room 0.
    Assert.EndsWith("]\n<b>System:</b> Welcome to Chat Room 1", screen);
  }

  [Fact]
  public void SendToAllRoomsReachesEachRoom() {
    string screen = Run("join ann", "breakout 2", "all back at ten");
    // One entry per room, in room order.
    Assert.Equal(new[] { 0, 1, 2 }, state.chatLog.Where(c => c.message == "back at ten").Select(c => c.room));
    Assert.EndsWith("\n<b>Moderator:</b> back at ten", screen);
  }

  [Fact]
  public void SummarizeSendsTheRoomsHistoryAndPostsTheReplyInTheLobby() {
    // The test expects the reply to equal the prompt's last line, "bob: dogs", posted where the
    // Moderator sees it in room 0.
    string screen = Run("join ann", "join bob", "breakout 1", "ann: cats", "bob: dogs", "summarize 1");
    ChatEntry asked = state.chatLog.First(c => c.message.StartsWith("Asked ChatGPT:"));
    Assert.True(asked.modOnly);
    Assert.EndsWith("views: \nann: cats\nbob: dogs\n", asked.message);
    Assert.EndsWith("\n<b>ChatGPT 3.5:</b> bob: dogs", screen);
  }

  [Fact]
  public void SummarizeTestPostsThePromptAndTheReply() {
    string screen = Run("summarizetest");
    string[] rows = screen.Split('\n');
    // The prompt is posted as System and the reply, with the same text, as ChatGPT 3.5.
    Assert.StartsWith("<b>System:</b> The Los Angeles", rows[^2]);
    Assert.Equal(rows[^2].Replace("System", "ChatGPT 3.5"), rows[^1]);
  }

  [Fact]
  public void PropagateSendsEachRoomsSummaryToTheNextRoom() {
    Run("join ann", "join bob", "breakout 2", "ann: cats", "bob: dogs", "propagate");
    foreach (string name in new[] { "ann", "bob" }) {
      int room = UserNamed(name).room;
      // Each summary goes to the next room: room % 2 + 1 maps 1 to 2 and 2 to 1.
      Assert.Contains(state.chatLog, c => c.user.username == $"Room Observer {room}" && c.room == room % 2 + 1 && c.message.StartsWith(name + ": "));
    }
  }

  [Fact]
  public void TopicAndRoundLeaveEarlierMessagesOutOfTheHistory() {
    Run("join ann", "breakout 1", "ann: cats", "topic", "ann: dogs", "summarize 1");
    // After topic, only "dogs" stays in the history.
    Assert.EndsWith("views: \nann: dogs\n", state.chatLog.Last(c => c.message.StartsWith("Asked")).message);
    Program.Handle("round");
    Program.Handle("ann: birds");
    Program.Handle("summarize 1");
    Assert.EndsWith("views: \nann: birds\n", state.chatLog.Last(c => c.message.StartsWith("Asked")).message);
  }

  [Fact]
  public void ChatLogIsBackedUpEveryFifteenSeconds() {
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    Environment.SetEnvironmentVariable("FIREBASE_DATABASE_DIR", dir);
    Run("join ann", "ann: hi");
    string file = Path.Combine(dir, "HyperChat", state.sessionID, "ChatLog.json");
    // Only 32 frames (3.2 s) have run: Start's 12 plus ten per line, short of the first 15-second
    // backup.
    Assert.False(File.Exists(file));
    // 140 more frames bring the time to 17.2 s, past the first backup; ann: again plus wait 15
    // reach about 33.2 s, past the second.
    Program.Handle("wait 14");
    Assert.Contains("\"message\":\"hi\"", File.ReadAllText(file));
    Program.Handle("ann: again");
    Program.Handle("wait 15");
    Assert.Contains("\"username\":\"ann\",", File.ReadAllText(file));
    Assert.Contains("\"message\":\"again\"", File.ReadAllText(file));
  }

  [Fact]
  public void ConnectionBarCountsDownAndSendsTheUserAgainOnReconnect() {
    string screen = Run("disconnect");
    Assert.StartsWith("[You've been disconnected!\nTrying to reconnect in 5 seconds...]", screen);
    // Two more simulated seconds take the countdown from 5 to 3.
    Program.Handle("wait 2");
    Assert.StartsWith("[You've been disconnected!\nTrying to reconnect in 3 seconds...]", Program.Screen());
    // The server drops user 0 first, so the check below shows that reconnecting sent the stored
    // user again.
    state.DisconnectUser(0);
    Program.Handle("connect");
    Assert.StartsWith("[Reconnected Successsfully!]", Program.Screen());
    Assert.Equal("Moderator", state.userLookup[0].username);
  }
}
