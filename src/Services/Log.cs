/*
 * Appends timestamped lines to bridge.log under the user's application data folder. Before each
 * append, a file larger than 2 MB is renamed to a single ".1" backup that replaces any earlier
 * one, so at most two files exist. Every failure is swallowed.
 */
using System.IO;
using System.Text;

namespace MixSwitchBridge.Services;

/// <summary>
/// Diagnóstico para los informes de error. Se escribe en
/// %AppData%\MixSwitchBridge\logs\bridge.log — el usuario solo tiene que adjuntarlo.
/// </summary>
public static class Log
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes. Size is checked before appending, so the file can pass
    /// this limit by one line.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024;   // al superarlo se rota a bridge.log.1
    private static readonly object Gate = new();

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MixSwitchBridge", "logs");

    public static string FilePath => Path.Combine(Dir, "bridge.log");

    public static void Info(string message) => Write("INFO ", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN ", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(level).Append(' ').Append(message);
            if (ex is not null)
                line.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
            line.AppendLine();

            // The rotation check and the append share one lock so two threads cannot both move the
            // file or interleave lines.
            lock (Gate)
            {
                Directory.CreateDirectory(Dir);
                var fi = new FileInfo(FilePath);
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var old = FilePath + ".1";
                    // File.Move throws if the target exists, so the previous backup is deleted
                    // first.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(FilePath, old);
                }
                File.AppendAllText(FilePath, line.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // El log no puede tumbar la aplicación nunca.
        }
    }
}
