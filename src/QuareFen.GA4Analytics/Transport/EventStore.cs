using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.GA4Analytics;

/// <summary>
/// File-based persistence for pending GA4 analytics events.
/// Each process appends serialized <see cref="Envelope"/> objects as JSON lines (JSONL)
/// to a shared file inside the app data folder. On the next flush, all lines are read,
/// deserialized, sent, and the file is deleted.
/// </summary>
internal sealed class EventStore : IDisposable
{
	private const string EventsFileName = "PendingEvents.jsonl";

	private readonly string eventsFilePath;
	private readonly ILogger logger;
	private readonly Mutex fileMutex;

	/// <summary>
	/// Initializes a new instance of the <see cref="EventStore"/> class.
	/// </summary>
	/// <param name="appDataFolder">The app data folder path where the events file will be stored.</param>
	/// <param name="logger">Logger for diagnostic messages.</param>
	/// <param name="appDataFolderHash">Stable hash of the app data folder, used to create a system-wide named mutex.</param>
	public EventStore(string appDataFolder, ILogger logger, string appDataFolderHash)
	{
		eventsFilePath = Path.Combine(appDataFolder, EventsFileName);
		this.logger = logger;
		// Mutex names treat backslash as reserved beyond the "Local\" session prefix, so the
		// folder path goes in as a hash. Every process using the same folder must derive the same
		// name.
		fileMutex = new Mutex(false, "Local\\QuareFen_GA4_EventStore_" + appDataFolderHash);
	}

	/// <summary>
	/// Gets the full path to the events file.
	/// </summary>
	public string FilePath => eventsFilePath;

	/// <summary>
	/// Computes the events file path for a given app data folder without creating an instance.
	/// </summary>
	/// <param name="appDataFolder">The app data folder path.</param>
	/// <returns>The full path to the events file.</returns>
	public static string GetFilePath(string appDataFolder)
	{
		return Path.Combine(appDataFolder, EventsFileName);
	}

	/// <summary>
	/// Appends a serialized envelope as a new line (JSONL format) to the events file.
	/// Acquires a system-wide named mutex to ensure atomic access across processes.
	/// </summary>
	public void Append(Envelope envelope)
	{
		try
		{
			AcquireFileMutex();
			try
			{
				EnsureDirectoryExists();
				var json = JsonSerializer.SerializeToUtf8Bytes(envelope, AnalyticsJsonContext.Default.Envelope);
				// FileShare.None only guards against other openers. Ordering between processes
				// comes from the mutex.
				using var stream = new FileStream(eventsFilePath, FileMode.Append, FileAccess.Write, FileShare.None);
				stream.Write(json);
				// Each record ends in a newline, which LoadAndDelete uses to split records.
				// Compact JSON output escapes newlines inside strings, so a record never spans
				// lines.
				stream.WriteByte((byte)'\n');
			}
			finally
			{
				fileMutex.ReleaseMutex();
			}
		}
		catch (Exception e)
		{
			// Errors are logged, never thrown, and the envelope is lost.
			logger.LogError($"Failed to persist events: {e.Message}");
		}
	}

	/// <summary>
	/// Appends multiple serialized envelopes as new lines (JSONL format) to the events file.
	/// Acquires the file mutex once and opens the file once for the entire batch.
	/// </summary>
	/// <param name="envelopes">The envelopes to append.</param>
	public void Append(IReadOnlyList<Envelope> envelopes)
	{
		// An empty batch neither takes the mutex nor creates the file.
		if (envelopes.Count == 0)
		{
			return;
		}

		try
		{
			AcquireFileMutex();
			try
			{
				EnsureDirectoryExists();
				// If a write fails midway, the envelopes already written stay in the file.
				using var stream = new FileStream(eventsFilePath, FileMode.Append, FileAccess.Write, FileShare.None);
				foreach (var envelope in envelopes)
				{
					var json = JsonSerializer.SerializeToUtf8Bytes(envelope, AnalyticsJsonContext.Default.Envelope);
					stream.Write(json);
					stream.WriteByte((byte)'\n');
				}
			}
			finally
			{
				fileMutex.ReleaseMutex();
			}
		}
		catch (Exception e)
		{
			logger.LogError($"Failed to persist events: {e.Message}");
		}
	}

	/// <summary>
	/// Reads all persisted envelopes and deletes the events file.
	/// Acquires a system-wide named mutex to ensure atomic read+delete across processes.
	/// Returns null if the file does not exist or is empty.
	/// </summary>
	public List<Envelope>? LoadAndDelete()
	{
		try
		{
			AcquireFileMutex();
			try
			{
				if (!File.Exists(eventsFilePath))
				{
					return null;
				}

				var bytes = File.ReadAllBytes(eventsFilePath);
				// The file is deleted before parsing, while the mutex is still held. Later appends
				// start a new file, and lines that fail to parse are gone for good.
				File.Delete(eventsFilePath);

				// Stays null when no line yields an envelope, so callers see null for both a
				// missing file and a useless one.
				List<Envelope>? envelopes = null;
				ReadOnlySpan<byte> remaining = bytes;
				while (remaining.Length > 0)
				{
					var newlineIndex = remaining.IndexOf((byte)'\n');
					ReadOnlySpan<byte> lineSpan;
					if (newlineIndex >= 0)
					{
						lineSpan = remaining[..newlineIndex];
						remaining = remaining[(newlineIndex + 1) ..];
					}
					else
					{
						// A final line without a newline is still parsed.
						lineSpan = remaining;
						remaining = ReadOnlySpan<byte>.Empty;
					}

					// Strip trailing \r for robustness.
					if (lineSpan.Length > 0 && lineSpan[^1] == (byte)'\r')
					{
						lineSpan = lineSpan[..^1];
					}

					if (lineSpan.IsEmpty)
					{
						continue;
					}

					try
					{
						var envelope = JsonSerializer.Deserialize(lineSpan, AnalyticsJsonContext.Default.Envelope);
						// A line containing the literal null deserializes to null and is skipped.
						if (envelope is not null)
						{
							envelopes ??= [];
							envelopes.Add(envelope);
						}
					}
					catch (JsonException)
					{
						// Skip corrupted lines (e.g. torn writes from a killed process).
					}
				}

				return envelopes;
			}
			finally
			{
				fileMutex.ReleaseMutex();
			}
		}
		catch (Exception e)
		{
			// If reading or deleting throws, null is returned. A file that was not deleted is
			// picked up by a later call.
			logger.LogError($"Failed to load persisted events: {e.Message}");
		}

		return null;
	}

	/// <summary>
	/// Releases the named mutex resources.
	/// </summary>
	public void Dispose()
	{
		fileMutex.Dispose();
	}

	private void EnsureDirectoryExists()
	{
		var directory = Path.GetDirectoryName(eventsFilePath);
		if (directory is not null && !Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
	}

	/// <summary>
	/// The mutex is owned by the calling thread, so every caller releases it in a finally block on
	/// the same thread, with no await in between.
	/// </summary>
	private void AcquireFileMutex()
	{
		try
		{
			// There is no timeout, so this blocks for as long as another holder keeps the mutex.
			fileMutex.WaitOne();
		}
		catch (AbandonedMutexException)
		{
			// Another process crashed while holding the mutex.
			// The mutex is still acquired by this process, so proceed safely.
		}
	}
}
