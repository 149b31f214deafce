// stand-in for Mirror in host mode: one process and no transport, so a command or client rpc is a plain call
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
  public class NetworkBehaviour : MonoBehaviour
  {
    public bool isServer { get { return NetworkServer.active; } }
    public bool isLocalPlayer { get { return GetComponent<NetworkIdentity>()?.isLocalPlayer == true; } }
    public NetworkConnection connectionToClient { get { return GetComponent<NetworkIdentity>().connectionToClient; } }
  }

  public class NetworkIdentity : MonoBehaviour
  {
    public bool isLocalPlayer;
    public NetworkConnection connectionToClient;
  }

  public class NetworkConnection
  {
    public int connectionId;
    public NetworkIdentity identity;
  }

  public static class NetworkServer
  {
    public static bool active;
    public static Dictionary<int, NetworkConnection> connections = new Dictionary<int, NetworkConnection>();
  }

  public static class NetworkClient
  {
    public static bool isConnected;
    public static bool isConnecting;
  }

  public class SyncVarAttribute : Attribute { }

  public class CommandAttribute : Attribute { }

  public class ClientRpcAttribute : Attribute { }

  /// <summary>
  /// These are plain collections here, so no change reaches any client; Mirror's SyncList and
  /// SyncDictionary send server-side changes to clients.
  /// </summary>
  public class SyncList<T> : List<T> { }

  public class SyncDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
}
