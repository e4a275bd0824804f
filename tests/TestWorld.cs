/*
 * Gives every test its own temp folder as the current directory, captures console output in Log,
 * and starts the plugin through Host with a freshly written config. Dispose stops Host if it is
 * still set and restores the console and the directory. Parallel runs are disabled for the
 * assembly because Console output and the current directory are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALVATOR.PortalPins.Tests;

/// <summary>Each test: a working folder of its own, the plugin started by the example's host, stopped at the end.</summary>
public abstract class TestWorld : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps the test folders apart.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "portalpins-test-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new();
    private readonly TextWriter _console = Console.Out;
    protected Host Host;

    protected TestWorld()
    {
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
        Console.SetOut(Log);
    }

    protected void Start(string config = "", bool server = true, bool dedicated = false)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        // The config is written before Host.Start so the plugin reads it. An empty text leaves
        // every setting at its default.
        File.WriteAllText(ConfigPath, config);
        Host = Host.Start(Path.Combine(Folder, "saves"), server, dedicated);
    }

    protected string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "jalvator.portalpins.cfg");

    protected static List<string> PinNames() => Minimap.instance.m_pins.Select(p => p.m_name).ToList();

    /// <summary>
    /// Hide requests travel as a package nested inside an outer package.
    /// </summary>
    protected static ZPackage Wrapped(ZPackage inner)
    {
        var outer = new ZPackage();
        outer.Write(inner);
        return outer;
    }

    /// <summary>
    /// Schema 3 is the one Protocol accepts in the list tests. The trailing true asks for the
    /// portal to be hidden.
    /// </summary>
    protected static ZPackage HideRequest(ZDOID id, int schema = 3)
    {
        var pkg = new ZPackage();
        pkg.Write(schema);
        pkg.Write(id);
        pkg.Write(true);
        return Wrapped(pkg);
    }

    protected static string Message => MessageHud.instance.m_lastCenterMessage;

    protected static List<Button> Rows() =>
        TextInput.instance.m_panel.GetComponentsInChildren<Button>(true).Where(b => b.gameObject.name == "Row").ToList();

    protected static string Label(Button row) => row.gameObject.GetComponentsInChildren<Text>(true)[0].text;

    /// <summary>
    /// The list message is the single Text whose parent is named Viewport.
    /// </summary>
    protected static string ListMessage() =>
        TextInput.instance.m_panel.GetComponentsInChildren<Text>(true).Single(t => ((UnityEngine.Transform)t.transform.parent).gameObject.name == "Viewport").text;

    public void Dispose()
    {
        Host?.Stop();
        Console.SetOut(_console);
        // The current directory is moved off Folder at the end.
        Environment.CurrentDirectory = Path.GetTempPath();
    }
}
