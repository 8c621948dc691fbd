/*
 * Checks that the plug-in is loaded, that its config holds 14 settings, all true except a 1 second
 * disconnect hold and a teleport cooldown of 15, and that no Error or Fatal entry was logged.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Xunit;

public class StartTests : GameTest
{
    [Fact]
    public void LoadWritesEverySettingWithItsDefaultAndLogsNoError()
    {
        Assert.True(Chainloader.PluginInfos.ContainsKey("BriviTo.CoolerMultiplayer"));
        var settings = File.ReadAllLines(World.ConfigFile).Where(l => l.Contains(" = ")).ToArray();
        Assert.Equal(14, settings.Length);
        Assert.Equal(new[] { "Disconnect Hold Seconds = 1", "Teleport Cooldown = 15" }, settings.Where(l => !l.EndsWith("= true")));
        Assert.DoesNotContain(World.Log, e => e.Level <= LogLevel.Error);
    }
}
