// The rules the jobs rest on, related cases grouped.
using Dravirix;
using Xunit;

/// <summary>
/// PluginTest gives each test its own config folder and log, and resets the shared request and
/// wrist menu afterwards.
/// </summary>
public class RuleTests : PluginTest
{
    [Fact]
    public void HeightMathBoundsTheOffset()
    {
        float low, high;
        // The bounds always include 0.
        HeightMath.Bounds(2.3f, 0.6f, 2.2f, out low, out high);
        Assert.Equal(0f, high);
        HeightMath.Bounds(0.5f, 0.6f, 2.2f, out low, out high);
        Assert.Equal(0f, low);
        // Before the body is sized: ±RequestLimit, and ClampOffset passes the request through.
        HeightMath.Bounds(0f, 0.6f, 2.2f, out low, out high);
        Assert.Equal(-HeightMath.RequestLimit, low);
        Assert.Equal(HeightMath.RequestLimit, high);
        Assert.Equal(30f, HeightMath.ClampOffset(30f, 0f, 0.6f, 2.2f));
        // From eye 1.6 the upper bound is 2.2 - 1.6 = 0.6, so a request of 0.8 is cut to 0.6.
        Assert.Equal(0.6f, HeightMath.ClampOffset(0.8f, 1.6f, 0.6f, 2.2f), 4);
        // Nudge pulls a stale request back to the edge before stepping.
        Assert.Equal(0.4f, HeightMath.Nudge(12f, -0.2f, 1.6f, 0.6f, 2.2f), 4);
        Assert.Equal(HeightMath.RequestLimit, HeightMath.Nudge(11.9f, 0.2f, 0f, 0.6f, 2.2f));
    }

    [Theory]
    [InlineData("Increase", 3, "Height 2.20m MAX")]
    [InlineData("Decrease", 5, "Height 0.60m MIN")]
    public void APressAtTheLimitIsIgnored(string button, int presses, string readout)
    {
        // DebugLog puts the ignored press into the captured log.
        WriteConfig("[Debug]", "DebugLog = True");
        Load();
        Scene.Pass(0.1f);
        // With 0.2 a step, 3 raises take 1.6 to 2.2 and 5 lowerings take it to 0.6, each given a
        // second to finish.
        for (int i = 0; i < presses; i++)
        {
            Press(button);
            Scene.Pass(1f);
        }
        // Checked first so that only the final press can have written the message.
        Assert.DoesNotContain("ignored: already at the limit", Log.ToString());

        Press(button);

        Assert.Contains("ignored: already at the limit", Log.ToString());
        Assert.Equal(readout, Readout);
    }

    [Theory]
    [InlineData("0", 1.8f)]
    [InlineData("0.5", 1.6f)]
    public void TransitionSecondsEaseTheChange(string seconds, float eyeAfterAFrame)
    {
        WriteConfig("[Height]", "TransitionSeconds = " + seconds);
        Load();

        Press("Increase");
        // After a 60th of a second, 0 seconds gives 1.8 at once, while with 0.5 the eye still
        // reads 1.6 to two decimals.
        Scene.Pass(1f / 60f);
        Assert.Equal(eyeAfterAFrame, Scene.EyeHeight, 2);
        Scene.Pass(3f);
        Assert.Equal(1.8f, Scene.EyeHeight, 4);
    }

    [Fact]
    public void ANewBodyGetsTheOldRigGivenBackAndNoBodyDetaches()
    {
        var first = Load();
        Press("Increase");
        Scene.Pass(1f);

        // After one frame, the new body sends the first rig back to its plain 1.6 and moves the
        // offset node onto the second eye.
        var second = new Scene(1.7f, null);
        first.Pass(1f / 60f);

        Assert.Equal(1.6f, first.EyeHeight, 3);
        Assert.Same(first.Body.transform, first.Eye.transform.parent);
        Assert.Same(first.Body.transform, Origin(0));
        Assert.Equal("Dravirix_HeightOffset", second.Eye.transform.parent.name);

        // With no body, one Update detaches the second rig too.
        FistVR.GM.CurrentPlayerBody = null;
        first.Plugin.SendMessage("Update");
        Assert.Same(second.Body.transform, second.Eye.transform.parent);
    }

    [Fact]
    public void LoweringUnderACeilingIsNotStopped()
    {
        Load(1.6f, 1.7f);

        // Under a 1.7 ceiling the raise leaves the eye at 1.6, yet two lowerings still take it to
        // 1.4.
        Press("Increase");
        Scene.Pass(1f);
        Assert.Equal(1.6f, Scene.EyeHeight, 3);
        Press("Decrease", 2);
        Scene.Pass(1f);
        Assert.Equal(1.4f, Scene.EyeHeight, 3);
    }

    [Fact]
    public void MaxEyeHeightStaysAtLeastATenthAboveMinEyeHeight()
    {
        // Max 1.2 is lifted to 1.5 + 0.1 = 1.6, so four raises from 1.0, bound for 1.8, stop
        // there.
        WriteConfig("[Height]", "MinEyeHeight = 1.5", "MaxEyeHeight = 1.2");
        Load(1.0f);

        Press("Increase", 4);
        Scene.Pass(1f);

        Assert.Equal(1.6f, Scene.EyeHeight, 3);
        Assert.Equal("Height 1.60m MAX", Readout);
    }

    [Fact]
    public void AReadoutOfTenMetresOrMoreShowsOneDecimal()
    {
        // At 10.5 the readout keeps one decimal, where lower heights show two, as in 2.20m.
        Load(10.5f);
        Scene.Pass(0.1f);
        Press("Height");
        Assert.Equal("Height 10.5m", Readout);
    }
}
