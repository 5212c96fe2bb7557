/*
 * Keeps the current session id and the engagement time since the last event, sharing the session
 * with other processes through SessionFile. A stored session is joined if its last activity is at
 * most 1800 seconds old; otherwise a new session starts with the current Unix second as its id.
 * GetSessionInfo serves from memory while tracking runs and the session is fresh, and re-reads the
 * file after a pause or expiry; PersistSession and Shutdown write the last-active time back.
 */
using Quarefen.Diagnostics;

namespace QuareFen.GA4Analytics;

internal sealed class SessionManager
{
  private const long SessionTimeoutSeconds = 1800;

  private readonly SessionFile sessionFile;
  private readonly TimeProvider timeProvider;
  private long sessionId;
  private long lastActiveUtcSeconds;

  /// <summary>
  /// Set to null by PauseTracking, which forces the next GetSessionInfo to re-read the file.
  /// </summary>
  private long? cachedSessionId;

  private UnbiasedInterruptStopwatch engagementStopwatch;

  public SessionManager(SessionFile sessionFile)
      : this(sessionFile, TimeProvider.System) { }

  internal SessionManager(SessionFile sessionFile, TimeProvider timeProvider)
  {
    this.sessionFile = sessionFile;
    this.timeProvider = timeProvider;
    this.engagementStopwatch = new UnbiasedInterruptStopwatch();

    long nowUtcSeconds = this.GetUtcNowSeconds();
    (long id, long lastActive) = this.sessionFile.Read();

    // Example: stored last-active 1000 and now 2800 differ by 1800, not more, so the stored id is
    // kept; at 2801 a new session starts.
    if (id != 0 && !IsExpired(lastActive, nowUtcSeconds))
    {
      this.sessionId = id;
      this.lastActiveUtcSeconds = nowUtcSeconds;
    }
    else
    {
      this.sessionId = nowUtcSeconds;
      this.lastActiveUtcSeconds = nowUtcSeconds;
    }

    this.cachedSessionId = this.sessionId;
    // Written at once so other processes starting now join this session instead of making their
    // own.
    this.sessionFile.Write(this.sessionId, this.lastActiveUtcSeconds);

    this.engagementStopwatch.Start();
  }

  public (long sessionId, long engagementTimeMsec) GetSessionInfo()
  {
    long nowUtcSeconds = this.GetUtcNowSeconds();

    long engagementTimeMsec;

    bool cacheValid = this.cachedSessionId != null &&
                      !IsExpired(this.lastActiveUtcSeconds, nowUtcSeconds);

    if (cacheValid)
    {
      engagementTimeMsec = this.engagementStopwatch.ElapsedMilliseconds;

      bool wasRunning = this.engagementStopwatch.IsRunning;
      // Resetting after each read makes every event carry only the time since the previous call;
      // restarting only if it was running keeps a paused stopwatch stopped.
      this.engagementStopwatch.Reset();
      if (wasRunning)
        this.engagementStopwatch.Start();

      // Updated in memory only; the file sees it when PersistSession or Shutdown writes.
      this.lastActiveUtcSeconds = nowUtcSeconds;

      return (this.sessionId, engagementTimeMsec);
    }

    (long id, long lastActive) = this.sessionFile.Read();

    if (id != 0 && !IsExpired(lastActive, nowUtcSeconds))
    {
      this.sessionId = id;
    }
    else
    {
      this.sessionId = nowUtcSeconds;
    }

    this.cachedSessionId = this.sessionId;

    engagementTimeMsec = this.engagementStopwatch.ElapsedMilliseconds;

    bool stopwatchWasRunning = this.engagementStopwatch.IsRunning;
    this.engagementStopwatch.Reset();
    if (stopwatchWasRunning)
      this.engagementStopwatch.Start();

    this.lastActiveUtcSeconds = nowUtcSeconds;

    return (this.sessionId, engagementTimeMsec);
  }

  public void PersistSession()
  {
    long nowUtcSeconds = this.GetUtcNowSeconds();
    this.lastActiveUtcSeconds = nowUtcSeconds;

    this.sessionFile.Write(this.sessionId, nowUtcSeconds);
  }

  public void ResumeTracking()
  {
    this.engagementStopwatch.Start();

    long nowUtcSeconds = this.GetUtcNowSeconds();
    (long id, long lastActive) = this.sessionFile.Read();

    if (id != 0 && !IsExpired(lastActive, nowUtcSeconds))
    {
      this.sessionId = id;
    }
    else
    {
      this.sessionId = nowUtcSeconds;
    }

    this.cachedSessionId = this.sessionId;
    this.lastActiveUtcSeconds = nowUtcSeconds;
  }

  public void PauseTracking()
  {
    this.engagementStopwatch.Stop();

    this.cachedSessionId = null;
  }

  public void Shutdown()
  {
    this.engagementStopwatch.Stop();
    long nowUtcSeconds = this.GetUtcNowSeconds();
    this.sessionFile.Write(this.sessionId, nowUtcSeconds);
  }

  private static bool IsExpired(long lastActiveUtcSeconds, long nowUtcSeconds)
  {
    return (nowUtcSeconds - lastActiveUtcSeconds) > SessionTimeoutSeconds;
  }

  private long GetUtcNowSeconds()
  {
    return this.timeProvider.GetUtcNow().ToUnixTimeSeconds();
  }
}
