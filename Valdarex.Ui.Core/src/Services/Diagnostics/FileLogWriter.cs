

using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;
using Valdarex.Ui.Core.Infrastructure.Instances;

namespace Valdarex.Ui.Core.Services.Diagnostics;
/// <summary>
/// Writes diagnostics as daily rotating plain-text files and deletes files past
/// their retention. Used by <see cref="FileLoggerProvider"/> and process-level
/// handlers that run outside the DI container.
///
/// A file handle is opened per entry rather than held: shut-downs that kill the
/// process would otherwise lose the buffer, and an exclusive handle would block
/// a second instance — the single-instance guard must still be able to log.
/// </summary>
public sealed class FileLogWriter
{
    /// <summary>Files from this many days ago are deleted; today's is kept.</summary>
    public const int RetentionDays = 30;

    private const string FilePrefix = "valdarex-";
    private const string FileExtension = ".log";
    private const string DayFormat = "yyyy-MM-dd";

    private readonly object _gate = new();
    private readonly int _retentionDays;

    // Resolved per write, not captured at construction: the daily file is part of
    // the diagnostics folder, which moves when the operator switches the database.
    private readonly Func<string>? _fileTag;

    private DateOnly _prunedFor;

    public FileLogWriter(string directoryPath, int retentionDays = RetentionDays,
        Func<string>? fileTag = null)
    {
        this._retentionDays = retentionDays;
        this._fileTag = fileTag;
        this.DirectoryPath = directoryPath;
    }

    /// <summary>
    /// Process-wide writer. Its folder is <see cref="InstanceLocation.LogsDirectory"/>
    /// and every file carries the instance's <see cref="InstanceLocation.LogTag"/>.
    /// </summary>
    public static FileLogWriter Default { get; } = new(
        InstanceLocation.LogsDirectory, RetentionDays,
        fileTag: static () => InstanceLocation.LogTag);

    public string DirectoryPath { get; }

    /// <summary>The file a day is written to. The day's own file is never deleted.</summary>
    /// <remarks>
    /// The instance's tag is embedded before the extension — with a date after it,
    /// listing the logs folder is a single mixed chronological stream, and on a
    /// profile switch the previous instance's shutdown crash log lands right next
    /// to the new instance's first line.
    /// </remarks>
    public string FileFor(DateOnly day)
    {
        var tag = this._fileTag?.Invoke();
        return Path.Combine(DirectoryPath,
            FilePrefix + day.ToString(DayFormat, CultureInfo.InvariantCulture) +
            (string.IsNullOrEmpty(tag) ? "" : "-" + tag) + FileExtension);
    }

    /// <summary>
    /// Appends one entry. Never throws: diagnostics must not be able to mask the
    /// very failure they are recording, so a full disk or a denied folder loses
    /// the line instead of the caller.
    /// </summary>
    public void Write(DateTimeOffset when, LogLevel level, string category, string message,
        Exception? error)
    {
        try
        {
            var day = DateOnly.FromDateTime(when.LocalDateTime);
            var line = Format(when, level, category, message, error);

            lock (this._gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                Prune(day);
                File.AppendAllText(FileFor(day), line, Encoding.UTF8);
            }
        }
        catch
        {
            // Deliberately not even counted: there is no channel left to report
            // "the diagnostics channel is broken" through again.
        }
    }

    private static string Format(DateTimeOffset when, LogLevel level, string category,
        string message, Exception? error)
    {
        var sb = new StringBuilder()
            .Append(when.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
            .Append(" [").Append(Abbreviate(level)).Append("] ")
            .Append(category).Append(": ")
            .AppendLine(message);

        if (error is not null)
        {
            sb.AppendLine(error.ToString());
        }

        return sb.ToString();
    }

    private static string Abbreviate(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "___",
    };

    private void Prune(DateOnly today)
    {
        if (this._prunedFor == today)
        {
            return;
        }

        this._prunedFor = today;

        try
        {
            var cutoff = today.AddDays(-this._retentionDays); // deleted: files on or below it

            foreach (var file in Directory.EnumerateFiles(DirectoryPath, FilePrefix + "*" + FileExtension))
            {
                // The stem is "2026-07-03-tag": the date comes BEFORE the tag, so
                // its first characters are always the day.
                var stem = Path.GetFileNameWithoutExtension(file)[FilePrefix.Length..];
                if (stem.Length > DayFormat.Length)
                {
                    stem = stem[..DayFormat.Length];
                }

                // A file that is not ours is left alone —
                // deleting a stray file is worse than letting it sit.
                if (DateOnly.TryParseExact(stem, DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) &&
                    day <= cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch
        {
            // Pruning is best-effort: a locked or denied file is simply tried again
            // on the next day's first write.
        }
    }
}
