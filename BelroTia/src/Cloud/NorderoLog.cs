using System;
using System.IO;

namespace BelroTia.Cloud;

/// <summary>Plain-text diagnostics log in the user's roaming application data.</summary>
public static class NorderoLog
{
    private static readonly object Gate = new();

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Nordero", "nordero.log");

    /// <summary>Appends one line. The file starts over once it grows past about a megabyte.
    /// Never throws.</summary>
    public static void Write(string message, Exception? ex = null)
    {
        try
        {
            // One lock keeps the size check, delete and append as one step across threads in this
            // process.
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // The file is deleted rather than trimmed, so the older lines are lost once it
                // passes 1,000,000 bytes; the next line starts a fresh file.
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000L)
                    File.Delete(FilePath);
                // The app domain name tags each line with the process that wrote it.
                File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}{4}",
                    DateTime.Now, AppDomain.CurrentDomain.FriendlyName, message,
                    ex == null ? "" : " :: " + ex, Environment.NewLine));
            }
        }
        catch { }
    }
}
