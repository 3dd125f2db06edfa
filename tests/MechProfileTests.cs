using TalriNor.Core;
using Xunit;

namespace TalriNor.Tests;

public class MechProfileTests
{
    static MechProfile Get(string id) => MechProfile.All.First(m => m.Id == id);

    [Fact]
    public void PeriodicityPeakMatchesThePartThatTurnsAtThatRate()
    {
        var classic = Get("classic");
        var m = classic.Match(6.06, 1.0);
        Assert.NotNull(m);
        Assert.Equal("Take-up capstan + flywheel (shaft 2.5 mm)", m.Value.EnCause);
        Assert.Null(classic.Match(20.0, 1.0));
    }
}
