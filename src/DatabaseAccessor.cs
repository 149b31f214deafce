/*
 * Backs up the server's chat log to Firebase Realtime Database. Init creates the check-in timer
 * and starts Firebase's dependency check. LogNewData only marks the data as dirty. Update then
 * uploads the whole chat log of GameStateInterface.instance once the check-in allows it, and
 * clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firebase;
using Firebase.Database;
using UnityEngine;
using Mirror;
using TMPro;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json;
public class DatabaseAccessor : NetworkBehaviour
{
  FirebaseApp app;
  public bool ready;

  public List<ChatEntry> chatLog;
  [SerializeField] bool isModerator;

  public int secondsToCheckIn = 15;
  public bool hasNewData;
  public FixedTimeCheckIn timeToUpload;

  public void Init() {
    Debug.Log("Starting Database");
    timeToUpload = new FixedTimeCheckIn(secondsToCheckIn);
    ConnectToFirebase();
    DontDestroyOnLoad(this);
  }

  void Update() {
    // A burst of LogNewData calls before the check-in fires produces only one upload of the full
    // log.
    if(hasNewData && timeToUpload.ShouldCheckIn()) {
      Debug.Log("Here");
      this.UploadGameState(GameStateInterface.instance.chatLog.ToList(), GameStateInterface.instance.sessionID);
      timeToUpload.Reset();
      hasNewData = false;
    }
  }

  async void ConnectToFirebase()
  {
    FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task => {
      var dependencyStatus = task.Result;
      if (dependencyStatus == Firebase.DependencyStatus.Available) {
        // Create and hold a reference to your FirebaseApp,
        app = FirebaseApp.DefaultInstance;
      } else {
        Debug.LogError(System.String.Format(
          "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
      }
    });
    Debug.Log("Firebase initialized successfully.");
  }
  
  public async void UploadGameState(List<ChatEntry> chatLog, string sessionID) {
    Debug.Log("Uploading Game State");
    // turn state data into json:
    string value = JsonConvert.SerializeObject(chatLog);

    // SetRawJsonValueAsync replaces everything at HyperChat/sessionID/ChatLog, so each upload
    // overwrites the previous backup rather than appending to it.
    await FirebaseDatabase.DefaultInstance
            .RootReference
            .Child("HyperChat")
            .Child(sessionID)
            .Child("ChatLog")
            .SetRawJsonValueAsync(value);
    Debug.Log("Finished Chat Log Backup: " + sessionID);
  }

  public void LogNewData() {
    hasNewData = true;
  }
}
