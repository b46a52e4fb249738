// One test a job of shared/JOBS.md, each through the plug-in as the example loads it.
using System.IO;
using System.Linq;
using Dravirix;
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
}
