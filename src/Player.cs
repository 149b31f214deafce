/*
 * A networked player for each connection: the host's local player registers itself with the App on
 * Start, the server sets the user through CmdSetUser, and RpcUpdateView redraws only on the local
 * player.
 */
using UnityEngine;
using Mirror;

public class Player : NetworkBehaviour
{
  public int id;

  // the local player's start: hand it to the app
  void Start() {
    if (isLocalPlayer) { GameObject.Find("App").GetComponent<HyperChatController>().localPlayer = this; }
  }

  [ClientRpc]
  public void RpcSetID(int id) {
    this.id = id;
  }

  [ClientRpc]
  public void RpcUpdateView() {
    if (isLocalPlayer) { GameObject.Find("App").GetComponent<HyperChatController>().UpdateView(); }
  }

  [Command]
  public void CmdSetUser(User u) {
    GameStateInterface.instance.SetUser(connectionToClient.connectionId, u);
  }
}
