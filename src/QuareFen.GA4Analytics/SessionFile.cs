/*
 * Stores a 16-byte session record, an id and a last-active Unix timestamp, in a memory-mapped file
 * that processes with the same folder hash share, guarding each access with a named mutex. The
 * constructor opens or creates the file and maps it; if that fails it maps an unnamed in-memory
 * block instead, so the record lives only in this process. Read and Write each wait at most one
 * second for the mutex and log rather than throw on failure.
 */
using System.IO.MemoryMappedFiles;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.GA4Analytics;

internal sealed class SessionFile : IDisposable
{
  private const string SessionFileName = "Session.dat";
  /// <summary>
  /// Offsets 0 and 8 hold the id and the timestamp; a newly created file reads as zeros, which
  /// callers treat as no session.
  /// </summary>
  private const int FileCapacity = 16; // two Int64 values: sessionId + lastActiveTimestamp

  private readonly Mutex fileMutex;
  private readonly MemoryMappedFile mmf;
  private readonly MemoryMappedViewAccessor accessor;
  private readonly ILogger logger;

  /// <summary>
  /// Latches true after the first failed write; from then on Write returns at once, while Read
  /// still tries.
  /// </summary>
  private bool writeFailed;

  public SessionFile(string appDataFolder, ILogger logger, string appDataFolderHash)
  {
    this.logger = logger;

    // The Local prefix scopes the named mutex to the current logon session, and the hash makes
    // processes using the same folder share one lock.
    this.fileMutex = new Mutex(false, $@"Local\QuareFen_GA4_SessionFile_{appDataFolderHash}");

    try
    {
      this.AcquireFileMutex();
      try
      {
        if (!Directory.Exists(appDataFolder))
          Directory.CreateDirectory(appDataFolder);

        FileStream fs = new FileStream(
          Path.Combine(appDataFolder, SessionFileName),
          FileMode.OpenOrCreate,
          FileAccess.ReadWrite,
          FileShare.ReadWrite);

        if (fs.Length < FileCapacity)
          fs.SetLength(FileCapacity);

        this.mmf = MemoryMappedFile.CreateFromFile(
          fs,
          mapName: null,
          capacity: FileCapacity,
          access: MemoryMappedFileAccess.ReadWrite,
          inheritability: HandleInheritability.None,
          leaveOpen: false);
      }
      finally
      {
        this.fileMutex.ReleaseMutex();
      }
    }
    catch (Exception ex)
    {
      this.logger.LogError($"Failed to create file-backed session: {ex.Message}. Falling back to in-memory session.");
      this.mmf = MemoryMappedFile.CreateNew(mapName: null, capacity: FileCapacity);
    }

    this.accessor = this.mmf.CreateViewAccessor(0, FileCapacity, MemoryMappedFileAccess.ReadWrite);
  }

  public (long id, long lastActive) Read()
  {
    try
    {
      this.AcquireFileMutex();
      try
      {
        long id = this.accessor.ReadInt64(0);
        long lastActive = this.accessor.ReadInt64(sizeof(long));
        return (id, lastActive);
      }
      finally
      {
        this.fileMutex.ReleaseMutex();
      }
    }
    catch (Exception ex)
    {
      this.logger.LogError($"Failed to read session file: {ex.Message}");
    }

    // Returned on any failure, including a mutex timeout, so callers see it as no stored session.
    return (0, 0);
  }

  public void Write(long id, long timestamp)
  {
    if (this.writeFailed)
      return;

    try
    {
      this.AcquireFileMutex();
      try
      {
        this.accessor.Write(0, id);
        this.accessor.Write(sizeof(long), timestamp);
      }
      finally
      {
        this.fileMutex.ReleaseMutex();
      }
    }
    catch (Exception ex)
    {
      this.writeFailed = true;
      this.logger.LogError($"Failed to write session file: {ex.Message}. Further writes disabled.");
    }
  }

  public void Dispose()
  {
    this.accessor.Dispose();
    this.mmf.Dispose();
    this.fileMutex.Dispose();
  }

  private void AcquireFileMutex()
  {
    try
    {
      if (!this.fileMutex.WaitOne(TimeSpan.FromSeconds(1)))
      {
        this.logger.LogError("Failed to acquire session file mutex within 1 second.");
        throw new TimeoutException("Failed to acquire session file mutex within 1 second.");
      }
    }
    catch (AbandonedMutexException)
    {
      // Previous owner crashed without releasing — this process holds it now
    }
  }
}
