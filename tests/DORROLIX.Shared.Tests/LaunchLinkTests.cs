using DORROLIX.Shared.Update;
using DORROLIX.Shared.WebStart;
using Xunit;

namespace DORROLIX.Shared.Tests;

public class LaunchLinkTests
{
    [Fact]
    public void Cmd06007LinkCarriesTheGameTargetOnlyWhenComplete()
    {
        // A blank region becomes TW;Production, and the service code, channel and check flag are
        // joined with pipes into data, giving 610074|T9|false.
        Assert.Equal("brivoliogames://launch?cmd=launch&region=TW;Production&sn=7&data=610074|T9|false",
            UpdateService.BuildCmd06007Uri(" ", "610074", "T9", checkUpdate: false, sn: "7"));
        // With no channel, the target is incomplete, so data stays empty even though a region and
        // flag are given, and a null sn is written as empty.
        Assert.EndsWith("&sn=&data=", UpdateService.BuildCmd06007Uri("HK", "610074", null, true, null));
        // The data value arrives percent-encoded, so %7C is decoded back to a pipe, and the region
        // is put in front of the three target parts.
        var target = WebStartLaunchParameter.Parse06007("TW;Production", "610074%7CT9%7Cfalse");
        Assert.Equal("TW;Production|610074|T9|false", target.ToPipeString());
    }

    [Fact]
    public void SchemeIsMatchedIgnoringCaseAndQuestionMarksOrAmpersandsSeparatePairs()
    {
        // The scheme matches even in capitals, a second question mark starts a new pair just as an
        // ampersand does, and only the first equals sign splits, so cmd keeps a=b.
        Assert.True(WebStartSchemeParser.TryParseOuterArgs("BRIVOLIOGAMES://launch?region=TW&data=X?cmd=a=b", out var args));
        Assert.Equal(("TW", "X", "a=b"), (args!["region"], args["data"], args["cmd"]));
        // A link from the builder parses back with its pipes intact in data.
        Assert.True(WebStartSchemeParser.TryParseOuterArgs(UpdateService.BuildCmd06007Uri("HK", "610074", "T9", true, "7"), out args));
        Assert.Equal(("HK", "7", "610074|T9|true"), (args!["region"], args["sn"], args["data"]));
        // A link with no query yields no pairs and is reported as a failure.
        Assert.False(WebStartSchemeParser.TryParseOuterArgs("brivoliogames://launch", out _));
    }

    [Fact]
    public void PipeArgumentKeepsOnlyTheRegionWithoutAFullGameTarget()
    {
        // Two parts are not a full game target, so only the region survives.
        Assert.Equal("TW;Production", WebStartLaunchParameter.Parse("TW;Production|X").ToPipeString());
        var full = WebStartLaunchParameter.Parse("HK|610074|T9|nonsense");
        // A check flag that is not a boolean is read as true, and ToPipeString writes it back as
        // true.
        Assert.True(full.CheckUpdate);
        Assert.Equal("HK|610074|T9|true", full.ToPipeString());
        // A null region falls back to the same default as the builder, while the decoded data
        // still supplies the service code A.
        Assert.Equal("TW;Production", WebStartLaunchParameter.Parse06007(null, "A%7CB%7Cfalse").Region);
        Assert.Equal("A", WebStartLaunchParameter.Parse06007(null, "A%7CB%7Cfalse").ServiceCode);
    }
}
