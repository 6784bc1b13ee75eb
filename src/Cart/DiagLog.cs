using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace PrivoNex.Cart;

/// <summary>Session log file in BepInEx/PrivoNexLogs. Independent of BepInEx config, so it
/// is written even when log level settings hide the plugin's Info/Debug output. One file per
/// client start.</summary>
internal static class DiagLog
{
    private static StreamWriter writer;
    internal static string FilePath;

    internal static void Init()
    {
        try
        {
            var dir = Path.Combine(BepInEx.Paths.BepInExRootPath, "PrivoNexLogs");
            Directory.CreateDirectory(dir);
            FilePath = Path.Combine(dir, $"session_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.log");
            // AutoFlush sends each line to the file as it is written, without an explicit close.
            writer = new StreamWriter(FilePath, append: true, encoding: Encoding.UTF8) { AutoFlush = true };
            Write("session", "PrivoNex 1.3.3 started");
            // The listener is added only after the file is open. If anything above throws, no
            // listener is registered.
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
        }
        catch (Exception ex) { Plugin.Log.LogError($"Diagnostic log disabled: {ex.Message}"); }
    }

    internal static void Write(string evt, string text)
    {
        if (writer == null) return;
        // Tab-separated fields: wall clock, game time, level, event, text.
        try { writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff}\t{Time.time:F2}\t{Level()}\t{evt}\t{text}"); }
        catch { }
    }

    private static string Level()
    {
        var rm = RunManager.instance;
        // Gives "level=?" before a run or level exists.
        return rm == null || rm.levelCurrent == null ? "level=?" : $"level={rm.levelCurrent.name}#{rm.levelsCompleted}";
    }

    /// <summary>Receives every plugin log line, whether or not BepInEx outputs it to console.</summary>
    private class Listener : BepInEx.Logging.ILogListener
    {
        public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e)
        {
            // Lines from other log sources are ignored.
            if (e.Source != Plugin.Log) return;
            // Info lines are tagged "log"; every other level by its own name.
            DiagLog.Write(e.Level == BepInEx.Logging.LogLevel.Info ? "log" : e.Level.ToString().ToLower(), e.Data?.ToString());
        }
        public void Dispose() { }
    }
}
