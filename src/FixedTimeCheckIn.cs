// a check-in every few seconds, on the connection bar's Timer
public class FixedTimeCheckIn
{
  int seconds;
  Timer timer;

  public FixedTimeCheckIn(int seconds) {
    this.seconds = seconds;
    Reset();
  }

  public bool ShouldCheckIn() {
    return timer.IsFinished();
  }

  public void Reset() {
    timer = new Timer(seconds);
  }
}
