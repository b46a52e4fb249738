// Loads the plug-in as the example does, on a fresh stand-in scene with its config file in a
// temporary folder and the log captured, and puts the shared static state back afterwards.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Dravirix;
using Sodalite.Api;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "qha-" + Guid.NewGuid().ToString("N"));
    protected readonly StringWriter Log = new StringWriter();
    protected Scene Scene;

    protected PluginTest()
    {
        Paths.ConfigPath = _folder;
        Console.SetOut(Log);
    }

    protected string ConfigFile
    {
        get { return Path.Combine(_folder, QuickHeightAdjustment.Id + ".cfg"); }
    }

    protected string Readout
    {
        get { return Scene.Buttons[0].Text; }
    }

    // Writes the config file before the plug-in binds it.
    protected void WriteConfig(string text)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(ConfigFile, text);
    }

    protected Scene Load(float eyeHeight = 1.6f, float? ceilingHeight = null)
    {
        Scene = new Scene(eyeHeight, ceilingHeight);
        Scene.Load();
        return Scene;
    }

    public void Dispose()
    {
        if (Scene != null)
        {
            UnityEngine.Object.Destroy(Scene.Plugin);
            if (Scene.Ceiling != null)
            {
                UnityEngine.Object.Destroy(Scene.Ceiling);
            }
        }
        typeof(QuickHeightAdjustment).GetField("_requested", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0f);
        WristMenuAPI.Sections.Clear();
        Console.SetOut(_console);
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }
}
