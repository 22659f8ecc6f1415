using Microsoft.Extensions.Logging;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Logger provider that appends one line per entry to a single log file.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _logFile;

    // One lock for every logger of this provider, so lines from different threads never
    // interleave.
    private readonly object _writeLock = new();

    public FileLoggerProvider(string logFile)
    {
        _logFile = logFile;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Append(string line)
    {
        lock (_writeLock)
        {
            // The file is opened only for this append, so no handle stays open; the folder is
            // created again because a reset deletes it and then goes on logging.
            Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
            File.AppendAllText(_logFile, line + Environment.NewLine);
        }
    }

    /// <summary>
    /// Writes the entries of one category through its provider.
    /// </summary>
    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            _category = category;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {_category}: {formatter(state, exception)}";
            if (exception is not null)
            {
                line += Environment.NewLine + exception;
            }

            _provider.Append(line);
        }
    }
}
