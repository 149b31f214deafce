// stand-in for Firebase's realtime database: stores each value on disk, under FIREBASE_DATABASE_DIR (default firebase-data)
using System;
using System.IO;
using System.Threading.Tasks;

namespace Firebase
{
  public enum DependencyStatus { Available }

  public class FirebaseApp
  {
    public static FirebaseApp DefaultInstance = new FirebaseApp();

    /// <summary>
    /// Always reports Available at once in this stub; the Firebase SDK actually checks, and can
    /// fix, the platform's dependencies.
    /// </summary>
    public static Task<DependencyStatus> CheckAndFixDependenciesAsync() { return Task.FromResult(DependencyStatus.Available); }
  }
}

namespace Firebase.Database
{
  public class FirebaseDatabase
  {
    public static FirebaseDatabase DefaultInstance = new FirebaseDatabase();

    public DatabaseReference RootReference {
      get { return new DatabaseReference(Environment.GetEnvironmentVariable("FIREBASE_DATABASE_DIR") ?? "firebase-data"); }
    }
  }

  public class DatabaseReference
  {
    public string path;

    public DatabaseReference(string path) { this.path = path; }

    public DatabaseReference Child(string name) { return new DatabaseReference(Path.Combine(path, name)); }

    // replaces the value stored at this path, as <path>.json
    public Task SetRawJsonValueAsync(string json) {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      File.WriteAllText(path + ".json", json);
      return Task.CompletedTask;
    }
  }
}
