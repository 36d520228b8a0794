/*
 * Carries one progress report: the running byte total, the step size and the stage that produced
 * it, all set only through the constructor.
 */
using System;

internal class ThrottleEventArgs : EventArgs
{
  private long totalBytes;
  private long stepBytes;
  private Stage state;

  public long TotalBytes
  {
    get
    {
      return totalBytes;
    }
    private set
    {
      totalBytes = value;
    }
  }

  public long StepBytes
  {
    get
    {
      return stepBytes;
    }
    private set
    {
      stepBytes = value;
    }
  }

  public Stage State
  {
    get
    {
      return state;
    }
    private set
    {
      state = value;
    }
  }

  public ThrottleEventArgs(long totalBytes, long stepBytes, Stage state)
  {
    TotalBytes = totalBytes;
    StepBytes = stepBytes;
    State = state;
  }
}
