/*
 * Checks path validation and glob matching in Names.
 */
using AutoUpgrayedd.Shared;
using Xunit;

public class SharedTests
{
    [Fact]
    public void OnlySafeRelativePathsPass()
    {
        Assert.True(Names.IsSafeRelativePath("Config/Localization.txt"));
        // Rejected: empty, rooted, drive letter, backslash, empty segment, ".", "..", trailing
        // slash.
        foreach (var p in new[] { "", "/etc/passwd", "C:/x", "a\\b", "a//b", "./a", "a/../../b", "a/" })
            Assert.False(Names.IsSafeRelativePath(p), p);
    }

    [Fact]
    public void GlobsMatchWholeNamesIgnoringCase()
    {
        Assert.True(Names.Glob("TFP_*", "tfp_Core"));
        Assert.True(Names.Glob("Mod?", "modA"));
        Assert.False(Names.Glob("Mod?", "ModAB"));
        // "." is literal.
        Assert.False(Names.Glob("Mod.", "ModA"));
    }
}
