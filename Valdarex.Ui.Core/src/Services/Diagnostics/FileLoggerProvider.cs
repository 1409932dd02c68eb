

using Microsoft.Extensions.Logging;

namespace Valdarex.Ui.Core.Services.Diagnostics;

/// <summary>
/// An <see cref="ILoggerProvider"/> that turns every log category into a
/// <see cref="FileLogWriter"/> writer. Registered after the console provider
/// it mirrors exactly what the debug console shows — nothing is logged twice
/// and no log site changed.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly FileLogWriter _writer;

    public FileLoggerProvider(FileLogWriter writer) => this._writer = writer;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this._writer, categoryName);

    // The writer opens and closes the file per entry, so a provider dispose (only
    // at host shutdown) has nothing to release.
    public void Dispose()
    {
    }

    // ILogger is the only upstream way to fan one entry out to several providers,
    // so the file logger plays the same role as the console logger next to it.
    private sealed class FileLogger : ILogger
    {
        private readonly FileLogWriter _writer;
        private readonly string _category;

        public FileLogger(FileLogWriter writer, string category)
        {
            this._writer = writer;
            this._category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        // Called only after the framework already applied the user's filters, so
        // this filters nothing a console-level filter did not filter.
        public bool IsEnabled(LogLevel logLevel) => logLevel is not LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!this.IsEnabled(logLevel))
            {
                return;
            }

            this._writer.Write(DateTimeOffset.Now, logLevel, this._category, formatter(state, exception), exception);
        }
    }
}
