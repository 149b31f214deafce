using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using System;
using Mirror;

/// <summary>
/// Server-held session state: rooms, users by connection id and the chat log.
/// </summary>
public class GameStateInterface : NetworkBehaviour
{
  public static GameStateInterface instance;

  public string sessionID;
  public int topic;
  public int round;

  User systemUser;
  User chatGPTUser;
  User globalObserver;

   [SyncVar]public List<Player> players;

  /// <summary>
  /// Room 0 is the lobby; every rebuild of this list puts it back first.
  /// </summary>
  public readonly SyncList<int> rooms = new SyncList<int> { 0 };

  /// <summary>
  /// Non-negative keys are connection ids; -1000 is the global observer and -1000-i the observer of
  /// room i.
  /// </summary>
  public readonly SyncDictionary<int, User> userLookup = new SyncDictionary<int, User>();
  public readonly SyncList<ChatEntry> chatLog = new SyncList<ChatEntry>();

  DatabaseAccessor database;

  void Start() {
    Debug.Log("GameStateInterface is alive");
    instance = this;
    if (!isServer) { return; }
    Debug.Log("Start: starting server.");

    // File-time ticks at start give the session key used for the database path.
    sessionID = DateTime.Now.ToFileTimeUtc().ToString();
    database = GameObject.Find("DatabaseAccessor(Clone)").GetComponent<DatabaseAccessor>();
    SetupSystemUser();
  }

  void Update() {
    if (isServer) { UpdatePlayerList(); }
  }

  void SetupSystemUser() {
    systemUser = new User("System",Color.black,UserType.System);
    chatGPTUser = new User("ChatGPT 3.5",Color.gray,UserType.System);
    globalObserver = new User("Global Observer",Color.gray,UserType.System);
    // Only the global observer goes into the lookup; systemUser and chatGPTUser just author
    // entries.
    userLookup.Add(-1000, globalObserver);
    // has a room ID of -1000
  }

  public List<User> GetUserList() {
    return userLookup.Values.ToList();
  }
  public void ConnectUser(NetworkConnection c) {
    // create new user, add to the connection id dict
    userLookup.Add(c.connectionId, new User());

    // update local rooms/client view
    c.identity.GetComponent<Player>().RpcSetID(c.connectionId);
  }

  public void DisconnectUser(int connectionID) {

    // remove from connection dict
    userLookup.Remove(connectionID);
  }

  void UpdatePlayerList() {

    players = FindObjectsOfType<Player>().ToList();
  }

  public void SetUser(int connectionID, User u) {
    // server command to update the players name and color
    if (!isServer) { Debug.Log("Not called from server"); }

    userLookup[connectionID] = u;
    NetworkServer.connections[connectionID].identity.GetComponent<Player>().RpcUpdateView();
  }

  public void AddChatEntry(ChatEntry c) {

    if (!isServer) { return; }

    // Stamped here so GetChatRoomHistory can drop entries from other rounds and topics.
    c.topic = topic;
    c.round = round;

    chatLog.Add(c);
    database.LogNewData();
  }

  public void AddChatEntry(ChatEntry c, int room) {

    if (!isServer) { return; }

    // A fresh entry per call, so posting one source to several rooms shares no object; modOnly
    // becomes false and any stamps are replaced.
    ChatEntry d = new ChatEntry(c.message,c.user,room);
    AddChatEntry(d);
    Debug.Log($"Added chat: {d}, {d.room}, {room}");
  }

  public void AddChatEntry(string s, int connectionID) {
    if (!isServer) { return; }

    // Posted into the sender's current room.
    ChatEntry chat = new ChatEntry(s,userLookup[connectionID],userLookup[connectionID].room);
    AddChatEntry(chat);

  }
  public void UpdateUserRoom(int id, int room) {
    User u = userLookup[id];
    u.room = room;
    // Writing back through the indexer is what gets the change sent to clients.
    userLookup[id] = u;
  }

  [Command]
  public void CmdAddRooms(int numRooms) {
    for (int i=0; i<numRooms; i++) {
      // Each new room is the current highest id plus one: {0,1,2} with 2 more becomes {0,1,2,3,4}.
      rooms.Add(rooms.Max() + 1);
    }
  }

  public void ListRooms()
  {
    // create string using data from local rooms:
    string s = "ROOMS LIST";
    for (int i=0; i < rooms.Count; i++) {
      int numUsers = GetUserList().Where(o => o.room == rooms[i]).Count();
      int numMessages = chatLog.Where(o => o.room == rooms[i]).Count();
      s += $"\n -Room {rooms[i]}: {numUsers} users, {numMessages} messages";
    }

    // Posted to the lobby as moderator-only.
    ChatEntry c = new ChatEntry(s,systemUser, 0, true);
    AddChatEntry(c);
  }
  public void Breakout(int numRooms) {
    // update rooms:
    if (numRooms < 1) { Debug.LogError("Num Rooms allocated is less than 1"); return; }
    List<int> newRooms = new List<int>();  // list of new rooms
    rooms.Clear(); // clear the global rooms list
    rooms.Add(0); // put the lobby back in

    for(int i=1; i<numRooms+1; i++) {
      newRooms.Add(i); // track what rooms we are using
      rooms.Add(i); // for each, add it to the rooms list
      AddChatEntry(new ChatEntry($"Welcome to Chat Room {i}",systemUser,i));
      // every room gets its own observer in the userlookup table
      User u = new User($"Room Observer {i}", Color.yellow, UserType.System);
      u.room = i;
      // Propagate finds this observer again by the key -1000-i.
      userLookup[-1000-i] = u;
    }
    Debug.Log($"New rooms: {rooms}");

    // assign each user a room (assign user a new room)
    // get all connection ids (cids)
    List<int> connectionIDs = userLookup.Where(o => o.Value.userType == UserType.Standard).Select(o => o.Key).ToList();
    Debug.Log($"Partitioning connections: {connectionIDs}");
    // not moderators, only standard cids
    List<int> availableRooms = new List<int>(); // available room picker

    availableRooms.AddRange(newRooms); // get list of new rooms

    foreach(int cid in connectionIDs) {
      // Rooms are dealt without repeats and the pool refills once empty, so sizes differ by at
      // most one: 5 users in 2 rooms gives 3 and 2.
      int randomRoom = availableRooms[UnityEngine.Random.Range(0,availableRooms.Count())]; // pick random one
      // set user room:
      UpdateUserRoom(cid, randomRoom);
      NetworkServer.connections[cid].identity.GetComponent<Player>().RpcUpdateView();
      availableRooms.Remove(randomRoom);
      if (availableRooms.Count == 0) { availableRooms.AddRange(newRooms);}    // refresh the available rooms list from newRooms
    }

    Debug.Log($"Finished Partitioning");
  }

  public void EndBreakout() {
    // send all users back to lobby:
    rooms.Clear();
    rooms.Add(0); // put the lobby back in
    // assign each user a room (assign user a new room)
    // get all connection ids (cids)
    List<int> connectionIDs = userLookup.Where(o => o.Value.userType != UserType.System).Select(o => o.Key).ToList();
    foreach(int cid in connectionIDs) {
      UpdateUserRoom(cid, 0);
      NetworkServer.connections[cid].identity.GetComponent<Player>().RpcUpdateView();
    }

    // Remove the user observers from the user table:
    List<KeyValuePair<int,User>> observers = userLookup.Where(o => o.Value.userType == UserType.System && o.Value.room != 0).ToList();
    for (int i = 0; i < observers.Count; i++) {
      userLookup.Remove(observers[i].Key);
    }

    Debug.Log($"Finished End Breakout");
  }

  public void SendToAllRooms(ChatEntry c) {

    foreach(int r in rooms) {
      // The room overload gives each room its own copy.
      AddChatEntry(c, r);
    }
    Debug.Log($"Finished Send all");
  }

  public async void SummarizeTest() {
      Debug.Log("Summarizing with test");

      // add summarize log
      string prompt = "The Los Angeles Dodgers won the World Series in 2020. Where was it played?";
      AddChatEntry(new ChatEntry(prompt, systemUser, 0));
      ChatEntry chatGPTResponse = new ChatEntry(await ChatGPTInterface.GetCompletion(prompt), chatGPTUser, 0);
      AddChatEntry(chatGPTResponse);

      Debug.Log("Finished Summarize");
  }

  public string GetChatRoomHistory(int room, int limit = 50) {
    // Only this round and topic, leaving out System authors such as observers and ChatGPT.
    List<ChatEntry> chat = chatLog.Where(o => o.room == room
                                                && o.user.userType != UserType.System 
                                                  && o.round == round 
                                                    && o.topic == topic).ToList();
                                                      // don't more than the last 50 chat messages
    chat = chat.Skip(Mathf.Max(0, chat.Count() - limit)).ToList();
                                    // all messages in room messages ignoring the system data types
    string r = "";
    foreach (ChatEntry c in chat) {
      string mod = c.user.userType == UserType.Mod ? " (mod)" : "";
      r += $"{c.user.username}{mod}: {c.message}" + "\n";
    }
    return r;
  }
  public async void SummarizeRoom(int room) {
      Debug.Log($"Summarizing room: {room}");
      string summaryContent = GetChatRoomHistory(room);

      // add summarize log
      string prompt = "This is a block of chat dialog in which a moderator labeled (mod) asks a question to a group of participants. "
                    + "Please summarize the main points raised in the dialog. Also, please identify the response that had the greatest level of support among chat participants. "
                    + "And finally, identify which participants supported that point and which participants expressed conflicting views: \n";
      prompt += summaryContent;
      AddChatEntry(new ChatEntry("Asked ChatGPT:\n" + prompt, systemUser, 0, true));
      string responseContent = await ChatGPTInterface.GetCompletion(prompt);
      ChatEntry summaryResponse = new ChatEntry(responseContent, chatGPTUser, 0);
      AddChatEntry(summaryResponse);

      Debug.Log("Finished Summarize");
  }

  public async void Propagate() {
    // amalgamate and then propagate the summary through the rooms
    Debug.Log($"Propagating summaries from each room to the next:");
    foreach (int room in rooms) {
      if (room == 0) {continue;}              // skip the lobby
      // Rooms form a ring: with 1..3, room 1 feeds 2, 2 feeds 3, and 3 wraps to 1.
      int receiverRoom = (room % rooms.Max()) + 1; // where the message is going
      // get the history for this room
      string summaryContent = GetChatRoomHistory(room);
      string prompt = "You are a chat summarizer. You will be provided a block of chat dialog in which a moderator labeled (mod) asks a question to a group of participants. "
                    + "Please summarize the main points raised in the dialog. Also, please identify the response that had the greatest level of support among chat participants. "
                    + "And finally, identify which participants supported that point and which participants expressed conflicting views: \n";
      prompt += summaryContent ;
      AddChatEntry(new ChatEntry("Asked ChatGPT:\n" + prompt, systemUser, 0, true));
      string responseContent = await ChatGPTInterface.GetCompletion(prompt);
      AddChatEntry(new ChatEntry("Received from ChatGPT:\n" + responseContent, systemUser, 0, true));
      // condense the completion and send to the next room
      string prompt2 = $"Please summarize the following text in the fewest words possible and express it in the first person as if you observed this group. Avoid discussing individual participants by name. Please start your response with 'I observed group {room} discussing ...'\n";
      prompt2 += responseContent;
      AddChatEntry(new ChatEntry("Asking ChatGPT:\n" + prompt2, systemUser, 0, true));
      string response2 = await ChatGPTInterface.GetCompletion(prompt2);
      // send from the observer to the next chat what was observed.
      User observer = userLookup.First(o => o.Key == -1000 - room).Value;
      AddChatEntry(new ChatEntry(response2, observer, receiverRoom));

      AddChatEntry(new ChatEntry("Received from ChatGPT:\n" + response2, chatGPTUser, 0, true));
      Debug.Log("Finished Summarize");

    }
  }

  public void IncrementTopic() {
    Debug.Log("Incrementing Topic");
    topic++;
  }

  public void IncrementRound() {
    Debug.Log("Incrementing Round");
    round++;
  }
}
