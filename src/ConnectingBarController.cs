/*
 * Shows connection status by polling Mirror's NetworkClient every frame and acting only when the
 * connected state changes. Timer compares Time.time with a start time, and it spaces out the
 * reconnect attempts. A change of state drives the Animator's Connected flag. After a reconnect,
 * the saved user is handed back to HyperChatController on a later frame, once a local player
 * exists. The status text then shows either a success message, a reconnecting message or a
 * countdown.
 */
using UnityEngine;
using TMPro;
using Mirror;

public class Timer {
  float startTime;
  public float numSeconds;
  public Timer(float _seconds) {
    startTime = Time.time;
    numSeconds = _seconds;
  }

  /// <summary>
  /// Gives the fraction of the duration that has passed, with no clamp: 1s into a 4s timer gives
  /// 0.25, and the value goes above 1 once the timer is finished.
  /// </summary>
  public float GetPercentComplete() {
    return (Time.time - startTime) / numSeconds;
  }
  public bool IsFinished() {
    return Time.time - startTime > numSeconds;
  }
}
public class ConnectingBarController : MonoBehaviour
{
  // need just to reconnect to the room if we need to.
  public float secondsBetweenConnectionAttempts;
  [SerializeField] Timer timeToReconnect;
  TMP_Text statusText;
  [SerializeField] bool connected;
  Animator animator;
  Coroutine runningCoroutine;

  HyperChatController hyperChat;

  bool setUserNextFrame;

  void Start() {
    animator = GetComponent<Animator>();
    statusText = GetComponentInChildren<TMP_Text>();
    timeToReconnect = new Timer(5);
    
    hyperChat = GameObject.Find("App").GetComponent<HyperChatController>();
  }

  void Update() {
    MaybeSetUser();
    UpdateConnectionStatus();
    
    if (!connected && timeToReconnect != null) {
      MaybeReconnect();
    }

    UpdateStatusText();
  }

  void MaybeSetUser(){
    // The flag is cleared only after Init runs, so this retries every frame until the local player
    // exists.
    if (setUserNextFrame && hyperChat != null && hyperChat.localPlayer != null) {
      hyperChat.Init(hyperChat.userBackup);
      setUserNextFrame = false;
    }
  }
  bool IsConnectedToServer() {
    return NetworkClient.isConnected;
  }

  bool IsConnectingToServer() {
    return NetworkClient.isConnecting;
  }

  /// <summary>
  /// Comparing against the cached flag makes OnConnect and OnDisconnect fire once per transition
  /// rather than on every frame.
  /// </summary>
  void UpdateConnectionStatus() {
    if(IsConnectedToServer() && connected == false) {
      OnConnect();
    } else if (!IsConnectedToServer() && connected == true) {
      OnDisconnect();
    }
  }

  void OnConnect() {
    // Reset values to indicate connection and uihash:
    Debug.Log("Spawning Scene Objects in Connection Status Controller");
    connected = true;
    animator.SetBool("Connected", connected);

    if (hyperChat.ready && hyperChat.userBackup != null) {
      setUserNextFrame = true;
    }
  }

  void OnDisconnect() {
    connected = false;
    animator.SetBool("Connected", connected);
    // A short first delay means the first attempt comes about 0.25s after a drop; later attempts
    // wait secondsBetweenConnectionAttempts.
    timeToReconnect = new Timer(0.25f);
  }

  void MaybeReconnect() {
    if (timeToReconnect.IsFinished() && !IsConnectingToServer()) {
      // The timer restarts before Reconnect is called, so attempts stay spaced even when one fails
      // at once.
      timeToReconnect = new Timer(secondsBetweenConnectionAttempts); // update timer
      Reconnect();
    }
   }

  void Reconnect() {
    Debug.Log("Is server; NOT RECONNECTING");
  }

  void UpdateStatusText() {
    if (connected) { statusText.text = $"Reconnected Successsfully!"; return; }
    if (IsConnectingToServer()) { statusText.text = $"Reconnecting..."; return; }
    if (timeToReconnect == null) { return; }
    // Remaining seconds are (1 - percent) * numSeconds, rounded up: with 5s and 3.2s elapsed,
    // percent is 0.64, so 1.8 remaining shows as 2.
    statusText.text = $"You've been disconnected!\nTrying to reconnect in {Mathf.Ceil((1f-timeToReconnect.GetPercentComplete()) * timeToReconnect.numSeconds)} seconds...";
  }
}
