/*
 * Shows chat rows built from the "Chat Entry" resource prefab under the masked content transform.
 * AddChat appends one row. RedrawChat matches the row count to a list, adding placeholder rows or
 * destroying extras, then rewrites each row in order.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class MessageViewController : MonoBehaviour
{
  public Transform content;  // this story panel has a mask; this is the inside
  GameObject chatEntryPrefab;

  void Start() {
    chatEntryPrefab = Resources.Load("Chat Entry") as GameObject;
  }
  void Update() {
  }

  List<ChatEntry> messages = new List<ChatEntry>();
  public void AddChat(ChatEntry c, bool redraw = true) {
    messages.Add(c);
    Instantiate(chatEntryPrefab, content).GetComponent<ChatViewController>().SetChatMessage(c);
    if(redraw) {
      ForceRedraw();
    }
  }

  private void ForceRedraw() {
    LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
  }

  public void ClearChat() {
    foreach(Transform child in content) {
      Destroy(child.gameObject);
    }
  }

  public void RedrawChat(List<ChatEntry> entries) {

    ChatEntry entry = new ChatEntry();
    entry.user = new User();
    // A negative difference skips the loop; the placeholder's default User gives SetChatMessage a
    // user to read before it is overwritten.
    int entriesToAdd = entries.Count - content.childCount;
    for (int i=0; i < entriesToAdd; i++) {
      AddChat(entry);
    }

    // Destroy is deferred, so childCount stays fixed here: 5 children and 3 entries destroy
    // indexes 4 and 3.
    for (int i=0; i< (content.childCount - entries.Count); i++) {
      Destroy(content.GetChild((content.childCount-1)-i).gameObject);
    }
    
    ChatViewController[] chats = content.GetComponentsInChildren<ChatViewController>();
    for (int i=0; i< Mathf.Min(chats.Length,entries.Count); i++) {
      try {
        chats[i].SetChatMessage(entries[i]);
      } catch (System.Exception e) {
        Debug.LogError($"Error: could not show chat {i} of {entries.Count}: {e}");
      }
    }
    ForceRedraw();
  }
}
