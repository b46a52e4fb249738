// Loads the plug-in as the example does, on a fresh stand-in scene with its config file in a
// temporary folder and the log captured, and puts the shared static state back afterwards.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using Dravirix;
using Sodalite.Api;
using UnityEngine;
using Valve.VR;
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

    // Writes the config file, one line a string, with a write time the plug-in has not seen.
    protected void WriteConfig(params string[] lines)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllLines(ConfigFile, lines);
        File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddMinutes(1));
    }

    protected Transform Origin(int hand)
    {
        return Scene.Movement.Hands[hand].GetComponent<SteamVR_Behaviour_Pose>().origin;
    }

    protected void Press(string button, int times = 1)
    {
        for (int i = 0; i < times; i++)
        {
            Assert.True(Scene.Press(button));
        }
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
            // The body goes away for a frame, so the rig forgets it, then the plug-in unloads.
            FistVR.GM.CurrentPlayerBody = null;
            Scene.Plugin.SendMessage("Update");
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
