// One test a job of shared/JOBS.md, each through the plug-in as the example loads it.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Dravirix;
using FistVR;
using Sodalite.Api;
using Xunit;

public class JobTests : PluginTest
{
    [Fact]
    public void LoadBindsTheSettingsBuildsThePageAndGreets()
    {
        Load();

        string config = File.ReadAllText(ConfigFile);
        foreach (var line in new[]
        {
            "[General]", "Enabled = True", "[Height]", "StepMeters = 0.2", "MinEyeHeight = 0.6",
            "MaxEyeHeight = 2.2", "TransitionSeconds = 0.16", "CeilingCheck = True", "[Debug]", "DebugLog = False",
        })
        {
            Assert.Contains(line, config);
        }
        Assert.Equal("Height Adjust", WristMenuAPI.Sections.Single().Name);
        Assert.Equal(
            new[] { "Height --", "Increase Height", "Decrease Height", "Restore to Default" },
            Scene.Buttons.Select(b => b.Text));
        Assert.Contains("Hello, world! Sent from Dravirix.QuickHeightAdjustment 1.0.0", Log.ToString());
    }

    [Fact]
    public void IncreaseAndDecreaseMoveTheEyeByTheStep()
    {
        Load();

        Press("Increase", 2);
        Scene.Pass(1f);
        Assert.Equal(2.0f, Scene.EyeHeight, 3);
        Assert.Equal(2.0f, Scene.Body.SeenHeadHeight, 3);

        Press("Decrease");
        Scene.Pass(1f);
        Assert.Equal(1.8f, Scene.EyeHeight, 3);
    }

    [Fact]
    public void RestoreEasesBackAndGivesTheRigBack()
    {
        Load();
        Press("Increase");
        Scene.Pass(1f);

        Press("Restore");
        Scene.Pass(1f);

        Assert.Equal(1.6f, Scene.EyeHeight, 3);
        Assert.Same(Scene.Body.transform, Scene.Eye.transform.parent);
        Assert.Same(Scene.Body.transform, Origin(0));
        Assert.Same(Scene.Body.transform, Origin(1));
    }

    [Fact]
    public void ReadoutFollowsTheEasedHeightWhileAttached()
    {
        Load();
        Scene.Pass(0.1f);
        Assert.Equal("Height --", Readout);
        WristMenuAPI.Show();
        Assert.Equal("Height 1.60m", Readout);

        Press("Increase");
        Assert.Equal("Height 1.60m", Readout);
        Scene.Pass(0.4f);
        Assert.NotEqual("Height 1.60m", Readout);
        Assert.NotEqual("Height 1.80m", Readout);
        Scene.Pass(1f);
        Assert.Equal("Height 1.80m", Readout);
    }

    [Fact]
    public void RigHangsTheEyeAndHandsUnderANodeOfTheBodyRoot()
    {
        Load();
        Press("Increase");
        Scene.Pass(1f / 60f);

        var node = Scene.Eye.transform.parent;
        Assert.Equal("Dravirix_HeightOffset", node.name);
        Assert.Same(Scene.Body.transform, node.parent);
        Assert.Same(node, Origin(0));
        Assert.Same(node, Origin(1));
    }

    [Theory]
    [InlineData("True", 1.8f, "Height 1.80m CEIL")]
    [InlineData("False", 2.0f, "Height 2.00m")]
    public void CeilingStopsARiseWhenTheCheckIsOn(string ceilingCheck, float eye, string readout)
    {
        WriteConfig("[Height]", "CeilingCheck = " + ceilingCheck);
        Load(1.6f, 1.9f);

        for (int i = 0; i < 2; i++)
        {
            Press("Increase");
            Scene.Pass(1f);
        }

        Assert.Equal(eye, Scene.EyeHeight, 3);
        Assert.Equal(readout, Readout);
    }

    [Fact]
    public void PatchedGameMethodsSeeTheRaisedEye()
    {
        var box = new UnityEngine.GameObject("Box").AddComponent<TacticalCardboardBox>();
        Load();
        Press("Increase", 2);
        Scene.Pass(1f);

        Scene.Body.PlayerEntityUpdate();
        Assert.Equal(2.0f, Scene.Body.SeenHeadHeight, 3);
        box.FVRUpdate();
        Assert.Equal(2.0f, box.SeenHeadHeight, 3);
        foreach (var read in new System.Action[]
        {
            Scene.Movement.UpdateSmoothLocomotion,
            Scene.Movement.FindValidPointCurved,
            Scene.Movement.FindValidPointCurvedForRotatedTeleport,
        })
        {
            Scene.Movement.SeenHeadHeight = 0f;
            read();
            Assert.Equal(2.0f, Scene.Movement.SeenHeadHeight, 3);
        }
    }

    [Fact]
    public void SettingsAreAppliedFromAnEditedFileAndFromAChangedEntry()
    {
        Load();
        Scene.Pass(0.1f);

        // An edit of the file is read at the next poll, once a second.
        WriteConfig("[General]", "Enabled = false");
        Scene.Pass(1.1f);
        Assert.Equal("Height OFF", Readout);

        // Presses are ignored while off; a changed entry is applied on the next frame.
        Press("Increase");
        Entry<bool>("_enabled").Value = true;
        Entry<float>("_stepMeters").Value = 0.3f;
        Scene.Pass(1f / 60f);
        Assert.Equal("Height 1.60m", Readout);
        Press("Increase");
        Scene.Pass(1f);
        Assert.Equal(1.9f, Scene.EyeHeight, 3);

        // Off eases the eye back to the real height.
        Entry<bool>("_enabled").Value = false;
        Scene.Pass(1f);
        Assert.Equal(1.6f, Scene.EyeHeight, 3);
        Assert.Same(Scene.Body.transform, Scene.Eye.transform.parent);
        Assert.Equal("Height OFF", Readout);
    }

    private static ConfigEntry<T> Entry<T>(string field)
    {
        return (ConfigEntry<T>)typeof(QuickHeightAdjustment)
            .GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DebugLogWritesOnlyWhenOn(bool on)
    {
        WriteConfig("[Debug]", "DebugLog = " + on);
        Load();
        Press("Increase");
        Scene.Pass(1f);
        Press("Restore");
        Scene.Pass(1f);

        string log = Log.ToString();
        foreach (var line in new[]
        {
            "settings: enabled=True step=0.2m", "height readers patched: 5 of 5.", "height increase: offset +0.20 m",
            "height offset attached: root 'PlayerBody'", "height restore: offset 0.00 m", "height offset detached",
        })
        {
            Assert.Equal(on, log.Contains(line));
        }
    }

    [Fact]
    public void UnloadGivesTheRigBack()
    {
        Load();
        Press("Increase");
        Scene.Pass(1f);

        UnityEngine.Object.Destroy(Scene.Plugin);

        Assert.Equal(1.6f, Scene.EyeHeight, 3);
        Assert.Same(Scene.Body.transform, Scene.Eye.transform.parent);
        Assert.Same(Scene.Body.transform, Origin(0));
    }
}
