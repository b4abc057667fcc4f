/*
 * The plugin writes F8 as its toggle key and makes no gizmo before the first press. Each later
 * press flips the gizmo on or off.
 */
using System.IO;
using Xunit;

public class StartTests : WorldTest
{
    [Fact]
    public void PluginStartsAndToggleKeyShowsHidesAndShowsTheGizmo()
    {
        Assert.Contains("ToggleKey = F8", File.ReadAllText(W.ConfigPath));
        Assert.False(Gizmo);

        W.Run("key F8");
        Assert.True(Gizmo.isActiveAndEnabled);
        W.Run("key F8");
        Assert.False(Gizmo.isActiveAndEnabled);
        W.Run("key F8");
        Assert.True(Gizmo.isActiveAndEnabled);
    }
}
