using System.Collections.Generic;
using System.Linq;

namespace TalriNor.Core;

/// <summary>
/// A model spec: mechanism group id (MechId), the model name, the maximum
/// wow/flutter value and the standard that value is stated in.
/// </summary>
public sealed record ModelSpec(string MechId, string Model, double WfMax, string Standard);

/// <summary>
/// Model table grouped by mechanism.
/// </summary>
public static class Specs
{
    /// <summary>All specs of one mechanism group.</summary>
    public static IEnumerable<ModelSpec> For(string mechId) => All.Where(s => s.MechId == mechId);

    /// <summary>
    /// All known models.
    /// </summary>
    public static readonly ModelSpec[] All =
    {
        new ModelSpec("classic", "ZX-7",    0.04,  "WRMS"),
        new ModelSpec("classic", "RX-303",  0.04,  "WRMS"),
        new ModelSpec("classic", "RX-505",  0.04,  "WRMS"),
        new ModelSpec("classic", "480Z",    0.04,  "WRMS"),
        new ModelSpec("classic", "481Z",    0.04,  "WRMS"),
        new ModelSpec("classic", "482Z",    0.04,  "WRMS"),
        new ModelSpec("classic", "580M",    0.04,  "WRMS"),
        new ModelSpec("classic", "581",     0.04,  "WRMS"),
        new ModelSpec("classic", "582",     0.04,  "WRMS"),
        new ModelSpec("classic", "582Z",    0.04,  "WRMS"),
        new ModelSpec("classic", "660",     0.04,  "WRMS"),
        new ModelSpec("classic", "660ZX",   0.04,  "WRMS"),
        new ModelSpec("classic", "670",     0.04,  "WRMS"),
        new ModelSpec("classic", "670ZX",   0.04,  "WRMS"),
        new ModelSpec("classic", "680",     0.04,  "WRMS"),
        new ModelSpec("classic", "680ZX",   0.04,  "WRMS"),
        new ModelSpec("classic", "681ZX",   0.04,  "WRMS"),
        new ModelSpec("classic", "682ZX",   0.04,  "WRMS"),
        new ModelSpec("classic", "LX-3",    0.04,  "WRMS"),
        new ModelSpec("classic", "LX-5",    0.04,  "WRMS"),
        new ModelSpec("classic", "700ZXE",  0.04,  "WRMS"),
        new ModelSpec("classic", "700ZXL",  0.04,  "WRMS"),
        new ModelSpec("classic", "1000ZXL", 0.04,  "WRMS"),
        new ModelSpec("zx9",     "ZX-9",    0.022, "WRMS"),
        new ModelSpec("sankyosd", "BX-1",   0.06,  "WRMS"),
        new ModelSpec("sankyosd", "BX-2",   0.06,  "WRMS"),
        new ModelSpec("sankyosd", "BX-100", 0.06,  "WRMS"),
        new ModelSpec("sankyosd", "BX-125", 0.06,  "WRMS"),
        new ModelSpec("sankyosd", "BX-150", 0.06,  "WRMS"),
        new ModelSpec("sankyo",   "BX-300", 0.027, "WRMS"),
        new ModelSpec("sankyosd", "CR-1",   0.06,  "WRMS"),
        new ModelSpec("sankyosd", "CR-2",   0.06,  "WRMS"),
        new ModelSpec("sankyobd", "CR-3",   0.035, "WRMS"),
        new ModelSpec("sankyo",   "CR-4",   0.035, "WRMS"),
        new ModelSpec("sankyo",   "CR-5",   0.027, "WRMS"),
        new ModelSpec("sankyo",   "CR-7",   0.027, "WRMS"),
        new ModelSpec("sankyo",   "CR-40",  0.035, "WRMS"),
        new ModelSpec("sankyo",   "MR-1",   0.027, "WRMS"),
        new ModelSpec("sankyosd", "MR-2",   0.06,  "WRMS"),
        new ModelSpec("sankyosd", "RX-202", 0.06,  "WRMS"),
        new ModelSpec("sankyobd", "Cassette Deck 1",   0.035, "WRMS"),
        new ModelSpec("sankyobd", "Cassette Deck 1.5", 0.035, "WRMS"),
        new ModelSpec("sankyosd", "Cassette Deck 2",   0.06,  "WRMS"),
        new ModelSpec("sankyo",   "ZX-5",   0.027, "WRMS"),
        new ModelSpec("sankyobd", "DR-1",   0.035, "WRMS"),
        new ModelSpec("sankyobd", "DR-2",   0.035, "WRMS"),
        new ModelSpec("sankyosd", "DR-3",   0.06,  "WRMS"),
        new ModelSpec("sankyosd", "DR-8",   0.06,  "WRMS"),
        new ModelSpec("sankyobd", "DR-10",  0.035, "WRMS"),
        new ModelSpec("dragon",   "Dragon", 0.019, "WRMS"),
    };
}
