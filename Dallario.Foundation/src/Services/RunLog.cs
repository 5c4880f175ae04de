/*
 * Initialize resolves the log path once and publishes it under Gate, and Info and Error both go
 * through Write. Write formats the whole line, including any exception text, outside the lock,
 * then appends it under the lock only when a path is set. The path field and each append share the
 * one lock, so they stay in order across threads within this process.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace Dallario;

/// <summary>
/// The per-program run log: timestamped lines appended to
/// LocalApplicationData\Dallario\logs\&lt;program&gt;.log. Calls before <see cref="Initialize"/> are
/// dropped, and logging never throws into its caller.
/// </summary>
public static class RunLog
{
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until Initialize gets past CreateDirectory; while it is null, Write returns
    /// quietly and the line is lost.
    /// </summary>
    private static string? _logFilePath;

    public static void Initialize()
    {
        try
        {
            // The entry assembly's name picks the file, so each program writes its own log;
            // Dallario is used when there is no entry assembly.
            var programName = Assembly.GetEntryAssembly()?.GetName().Name ?? "Dallario";
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Dallario",
                "logs");
            Directory.CreateDirectory(directory);
            lock (Gate)
            {
                _logFilePath = Path.Combine(directory, programName + ".log");
            }
        }
        catch
        {
            // Without a log folder the program runs on unlogged.
        }
    }

    public static void Info(string source, string message) => Write("INFO", source, message, null);

    public static void Error(string source, string message, Exception? exception = null)
        => Write("ERROR", source, message, exception);

    private static void Write(string level, string source, string message, Exception? exception)
    {
        try
        {
            // The format is fixed and uses the invariant culture, so every line starts with the
            // same layout on any locale, with the local offset shown.
            var line = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                .Append(" [").Append(level).Append("] ")
                .Append(source).Append(": ").Append(message);
            if (exception is not null)
            {
                line.Append(Environment.NewLine).Append(exception);
            }

            lock (Gate)
            {
                if (_logFilePath is null)
                {
                    return;
                }

                // The line ends with a newline here, so the next append starts on its own line.
                File.AppendAllText(_logFilePath, line.Append(Environment.NewLine).ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never fail its caller.
        }
    }
}
