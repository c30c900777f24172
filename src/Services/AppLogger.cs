/*
 * Writes timestamped lines to one log file a day under the user's local application data folder.
 * Writes are serialized by a lock; a failed write is swallowed so that logging never breaks the app.
 */
using System;
using System.IO;
using System.Text;

namespace CyteVel.Services;

public static class AppLogger
{
    private static readonly object SyncRoot = new();

    private static readonly string LogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyteVel", "logs");

    /// <summary>
    /// 当前日志文件路径
    /// </summary>
    public static string CurrentLogFilePath => Path.Combine(LogDirectory, $"app-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message)
    {
        Write("INFO", message, null);
    }

    public static void Error(string message, Exception? exception = null)
    {
        Write("ERROR", message, exception);
    }

    private static void Write(string level, string message, Exception? exception)
    {
        var builder = new StringBuilder();
        builder.Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        if (exception != null)
        {
            builder.Append(Environment.NewLine).Append(exception);
        }

        builder.Append(Environment.NewLine);
        try
        {
            lock (SyncRoot)
            {
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(CurrentLogFilePath, builder.ToString(), Encoding.UTF8);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
