/*
 * Checks the mechanism profiles: matching a measured periodicity to a part, the link between
 * profiles and model specs, and the expected part rates together with their scaling by speed.
 */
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
        // 6.06 Hz falls on the take-up capstan and flywheel rate of the classic profile, while 20
        // Hz matches no part of it.
        var m = classic.Match(6.06, 1.0);
        Assert.NotNull(m);
        Assert.Equal("Take-up capstan + flywheel (shaft 2.5 mm)", m.Value.EnCause);
        Assert.Null(classic.Match(20.0, 1.0));
    }

    [Fact]
    public void SpecsOfAMechanismAreTheModelsOfItsProfile()
    {
        foreach (var p in MechProfile.All)
        {
            var models = Specs.For(p.Id).ToList();
            Assert.All(models, s => Assert.Equal(p.Id, s.MechId));
            // The models are compared as sorted lists, so only membership counts, not order.
            Assert.Equal(p.Models.OrderBy(n => n), models.Select(s => s.Model).OrderBy(n => n));
        }
    }

    [Fact]
    public void ExpectedListsThePartRatesAndScalesThemWithTheSpeed()
    {
        var dragon = Get("dragon").Expected().ToList();
        // Rates are rounded to three decimals before comparing, so the expected values fix each
        // part's frequency to within 0.0005 Hz.
        Assert.Equal(new[] { 5.414, 5.053, 1.378 }, dragon.Select(e => Math.Round(e.Hz, 3)));
        Assert.StartsWith("Take-up capstan = motor 1", dragon[0].EnCause);
        var sankyo = Get("sankyo").Expected().ToList();
        Assert.Equal(new[] { 6.064, 6.591, 1.378, 3.839 }, sankyo.Select(e => Math.Round(e.Hz, 3)));
        Assert.Equal("Flywheel belt", sankyo[3].EnCause);
        var fast = Get("sankyo").Expected(1.02).ToList();
        // At 1.02 times nominal speed every expected rate is exactly 1.02 times its nominal value,
        // to within 1e-9.
        for (int i = 0; i < sankyo.Count; i++) Assert.Equal(sankyo[i].Hz * 1.02, fast[i].Hz, 1e-9);
    }
}
