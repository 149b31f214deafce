/*
 * Keeps the local user's chat view in step with the shared log. Update redraws whenever the log's
 * count differs from the last count shown, and UpdateView shows only the user's room, hiding
 * mod-only entries from users who are not mods.
 */
using System.Linq;
using UnityEngine;

public class HyperChatController : MonoBehaviour
{
  public Player localPlayer;
  public bool ready;
  public User userBackup;
  public MessageViewController messageView;
  /// <summary>
  /// Starting at -1 forces a first redraw even when the log is empty.
  /// </summary>
  int shownCount = -1;

  void Start() {
    ready = true;
  }

  void Update() {
    if (localPlayer != null && GameStateInterface.instance.chatLog.Count != shownCount) { UpdateView(); }
  }

  public void Init(User u) {
    userBackup = u;
    localPlayer.CmdSetUser(u);
  }

  // show the chat of the local user's room; mod-only entries to a mod only
  public void UpdateView() {
    GameStateInterface state = GameStateInterface.instance;
    // Returns before recording the count while the user is still unknown, so Update keeps
    // retrying.
    if (!state.userLookup.TryGetValue(localPlayer.id, out User me)) { return; }
    shownCount = state.chatLog.Count;
    messageView.RedrawChat(state.chatLog.Where(c => c.room == me.room && (!c.modOnly || me.userType == UserType.Mod)).ToList());
  }
}
