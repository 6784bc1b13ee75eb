// The plug-in is loaded once, as BepInEx loads it, and every test plays a fresh level through it.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using PrivoNex;
using UnityEngine;
using Xunit;

public sealed class Loaded
{
    /// <summary>
    /// All console output for the run goes into this one writer; tests clear its buffer instead of
    /// replacing it.
    /// </summary>
    internal static readonly StringWriter Output = new StringWriter();
    internal static readonly string Root = Path.Combine(AppContext.BaseDirectory, "BepInEx");

    public Loaded()
    {
        // Deleting the root first leaves the log folder with just this run's session log, which
        // SessionLog's Single depends on.
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Console.SetOut(Output);
        Host.Start(Root);
    }
}

/// <summary>
/// The collection fixture builds Loaded once for every test class in the collection, and xUnit runs
/// those classes one after another, so they share the loaded plug-in and its static state.
/// </summary>
[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<Loaded> { }

[Collection("plugin")]
public abstract class Play
{
    // Every config entry back at its default, a fresh level, and the output from here on.
    protected Play(Loaded loaded)
    {
        // Each non-public static Cfg field that holds a ConfigEntryBase is set back to its
        // DefaultValue through reflection, because the entries are of different generic types.
        foreach (var field in typeof(Cfg).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic))
            if (field.GetValue(null) is ConfigEntryBase entry)
                entry.GetType().GetProperty("Value").SetValue(entry, entry.GetType().GetProperty("DefaultValue").GetValue(entry));
        Host.LoadLevel();
        // Clearing after the level load means tests see only output from their own steps.
        Loaded.Output.GetStringBuilder().Clear();
    }

    protected static string Out => Loaded.Output.ToString();
    protected static string Screen => TruckScreenText.instance.textMesh.text;
    protected static void Say(string nickName, string text) => Host.Say(nickName, text);
    protected static void Run(float seconds) => Simulation.Run(seconds);
    protected static void ToTheTruck(string nickName)
    {
        Say(nickName, "!cart claim");
        Say(nickName, "!cart truck");
    }
    protected static void Clear() => Loaded.Output.GetStringBuilder().Clear();

    /// <summary>
    /// The scene is searched on every access, and the first cart that is not small is taken.
    /// </summary>
    protected static PhysGrabCart Cart => UnityEngine.Object.FindObjectsOfType<PhysGrabCart>().First(c => !c.isSmallCart);
    protected static Vector3 CartAt => Cart.transform.position;
    protected static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));
    protected static ExtractionPoint Point(string name) => GameObject.Find(name).GetComponent<ExtractionPoint>();

    // The session log file under the BepInEx root.
    protected static string SessionLog()
    {
        string file = Directory.GetFiles(Path.Combine(Loaded.Root, "PrivoNexLogs")).Single();
        // ReadWrite sharing lets the file be read while the plug-in still has it open for writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
