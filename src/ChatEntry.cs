/*
 * Serializable chat record holding author, room, round, topic and text; the empty constructor
 * leaves modOnly true, the other defaults it to false.
 */
using System;

[Serializable]
public class ChatEntry
{
  public User user;
  public int room;
  public int round;
  public int topic;
  public string message = "";
  public bool modOnly = true;
  
  public ChatEntry() { }

  public ChatEntry(string message, User user, int room, bool modOnly = false)
  {
    this.message = message;
    this.user = user;
    this.room = room;
    this.modOnly = modOnly;
  }
}
