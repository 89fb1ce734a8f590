/*
 * Checks the shared start: creating and disposing a SwarmCore and a SwarmView then shows both
 * script paths as loaded, and calling CallGameMain directly with a table 8 bytes short returns
 * false.
 */
using System;
using System.IO;
using GodotHost;
using SwarmLike;
using Xunit;

namespace SwarmLike.Tests;

public class StartTests
{
    [Fact]
    public void Start_ReturnsTrue_AndTheScriptsAreLoadedOnFirstUse()
    {
        Assert.True(Host.Start());
        using (new SwarmCore()) { }
        using (new SwarmView()) { }
        Assert.Contains("res://src/SwarmLike/SwarmCore.cs", Host.LoadedScripts);
        Assert.Contains("res://src/SwarmLike/SwarmView.cs", Host.LoadedScripts);
    }

    [Fact]
    public void Start_WhenItThrows_LogsTheExceptionAndReturnsFalse()
    {
        Assert.True(Host.Start());
        var log = new StringWriter();
        var stderr = Console.Error;
        // Standard error is swapped for a StringWriter so the exception text can be checked, and
        // the finally restores it even if an assertion fails.
        Console.SetError(log);
        try
        {
            // A second start with a wrong table size: Main throws inside, the caller sees False.
            Assert.False(Host.CallGameMain(Host.TableSize - 8));
        }
        finally { Console.SetError(stderr); }
        Assert.Contains("Exception", log.ToString());
    }
}
