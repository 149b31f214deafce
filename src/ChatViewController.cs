using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.AI;

public class ChatViewController : MonoBehaviour
{
  // chat entry objects are single chat rows
  public Image userImage;
  public TMP_Text text;
  private ChatEntry chat;

  public void SetChatMessage(ChatEntry c) {
    chat = c;
    userImage.color = chat.user.GetColor();

    text.text = "<b>"+EscapeRichText(chat.user.username) + ":</b> "+ EscapeRichText(chat.message);

    // redraw values in the layout component
    LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
  }

  private static string EscapeRichText(string s) {
    // Wrapping each '<' in noparse keeps user text from opening rich-text tags; null and empty
    // pass through.
    return string.IsNullOrEmpty(s) ? s : s.Replace("<", "<noparse><</noparse>");
  }
}
