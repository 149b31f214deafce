using System;
using UnityEngine;

public enum UserType { Standard, Mod, System }

[Serializable]
public class User
{
  public string username;
  public UserType userType;
  public int room;
  // the colour in plain fields, so the chat log backup can write it
  public float r, g, b, a;

  public User() { }

  public User(string username, Color color, UserType userType)
  {
    this.username = username;
    this.userType = userType;
    r = color.r;
    g = color.g;
    b = color.b;
    a = color.a;
  }

  public Color GetColor() {
    return new Color(r, g, b, a);
  }
}
