/*
 * Computes the rotation frequencies that the mechanical parts of a cassette transport produce at a
 * given tape speed, and matches a measured peak frequency to the nearest one. Each MechPart turns
 * tape speed into revolutions per second from its diameter. Expected lists those rates plus
 * optional belt-derived rates, and Match picks the closest one within a tolerance. All holds the
 * fixed set of profiles, starting with Generic.
 */
namespace TalriNor.Core;

/// <summary>
/// Mehanski del kasetnika (gred, pinch) in njegova vrtilna frekvenca pri
/// dani hitrosti traku.
/// </summary>
public sealed record MechPart(string Sl, string En, double DiameterMm, double BeltLengthMm = 0)
{
    /// <summary>
    /// Tape speed divided by circumference gives revolutions per second: 47.625 / (π × 2.5) ≈ 6.06
    /// Hz, and an 11 mm roller gives ≈ 1.38 Hz. A non-positive diameter yields 0, which Match
    /// skips.
    /// </summary>
    public double Hz(double tapeMmS) => DiameterMm > 0 ? tapeMmS / (Math.PI * DiameterMm) : 0;
    /// <summary>
    /// Returns Sl when sl is true, otherwise En.
    /// </summary>
    public string Name(bool sl) => sl ? Sl : En;
}

public sealed class MechProfile
{
    /// <summary>
    /// Standard cassette speed, 1⅞ in/s, expressed in millimetres per second.
    /// </summary>
    public const double NominalTapeMmS = 47.625;

    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string[] Models { get; init; } = [];
    public List<MechPart> Parts { get; init; } = [];
    public (double SpoolMm, double CapstanMm)? MotorBelt { get; init; }
    public (double LFlywheelMm, double RFlywheelMm, double BeltMm)? InterFlywheelBelt { get; init; }
    public (
        double FastCapstanMm,
        double SlowCapstanMm,
        double LowMotorMm,
        double HighMotorMm
    )? ReelDrive { get; init; }

    /// <summary>Pričakovane frekvence delov pri dani hitrosti (razmerje
    /// glede na nominalno).</summary>
    public IEnumerable<(double Hz, string SlCause, string EnCause)> Expected(double speedRatio = 1)
    {
        // speedRatio scales every yielded frequency linearly, so 1.02 raises each one by 2 %.
        double v = NominalTapeMmS * speedRatio;
        foreach (var p in Parts) yield return (p.Hz(v), p.Sl, p.En);
        // The motor estimate needs Parts[0], so it is skipped when the list is empty. It scales
        // the first part's rate by SpoolMm / CapstanMm, e.g. 6.06 × 41.6 / 7.0 ≈ 36.0 Hz.
        if (MotorBelt is (var sm, var cm))
            if (Parts.Count > 0)
            {
                double belt = Parts[0].Hz(v) * sm / cm;
                yield return (belt, "Motor (približno, ±3 %)", "Motor (approx., ±3 %)");
            }
        if (InterFlywheelBelt is (var l0, var r0, var b0))
        {
            // obhodna frekvenca jermena med vstrajnikoma
            double capPeak = new MechPart("", "", r0).Hz(v);
            // Circumference from the first tuple element times the shaft rate gives belt speed,
            // and dividing by belt length gives passes per second: π × 46.75 × 6.06 / 232 ≈ 3.84
            // Hz.
            double belt = Math.PI * l0 * capPeak / b0;
            yield return (belt, "Jermen med vstrajnikoma", "Flywheel belt");
        }
    }

    /// <summary>Najbližji pričakovani del k vrhu, če je znotraj tolerance.</summary>
    public (double Hz, string SlCause, string EnCause)? Match(double peakHz, double speedRatio = 1, double tolHz = 0.12)
    {
        (double Hz, string SlCause, string EnCause)? best = null;
        foreach (var e in Expected(speedRatio))
        {
            if (e.Hz <= 0) continue;
            // Strict less-than keeps the earlier entry on ties, so parts win over belt estimates
            // at equal distance.
            if (best == null || Math.Abs(e.Hz - peakHz) < Math.Abs(best.Value.Hz - peakHz))
                best = e;
        }
        // Only the nearest candidate is tested against tolHz. A 6.0 Hz peak matches 6.06 Hz. A 5.5
        // Hz peak picks 5.05 Hz, but that is 0.45 Hz away, so the result is null.
        if (best is { } b && Math.Abs(b.Hz - peakHz) <= tolHz)
            return b;
        return null;
    }

    /// <summary>
    /// With no parts or belts, Expected yields nothing and Match always returns null. Profiles
    /// below that have neither Parts nor belt data behave the same.
    /// </summary>
    public static readonly MechProfile Generic = new() { Id = "none", Title = "—" };

    /// <summary>
    /// Built once. Generic comes first, and every other profile sets at most one of MotorBelt,
    /// InterFlywheelBelt and ReelDrive.
    /// </summary>
    public static readonly IReadOnlyList<MechProfile> All =
    [
        Generic,
        new()                        // ZX-7, RX-303/505, 480–482Z, 580–682ZX, LX-3/5, 700ZXE/L, 1000ZXL
        {
            Id = "classic", Title = "Nakamichi Classic",
            Parts =
            {
                new MechPart("Capstan take-up + vstrajnik (gred 2,5 mm)", "Take-up capstan + flywheel (shaft 2.5 mm)", 2.5),
                new MechPart("Capstan supply + vstrajnik (gred 3,0 mm)", "Supply capstan + flywheel (shaft 3.0 mm)", 3.0),
                new MechPart("Pinch roller (11 mm)", "Pinch roller (11 mm)", 11),
            },
            MotorBelt = (41.6, 7.0),
            Models = ["ZX-7","RX-303","RX-505","480Z","481Z","482Z","580M","581","582","582Z",
                      "660","660ZX","670","670ZX","680","680ZX","681ZX","682ZX","LX-3","LX-5",
                      "700ZXE","700ZXL","1000ZXL"],
        },
        new()                        // CR-4, CR-5, CR-7, CR-40, ZX-5, BX-300, MR-1
        {
            Id = "sankyo", Title = "Nakamichi Sankyo DD",
            Parts =
            {
                new MechPart("Capstan take-up = motor (DD, gred 2,5 mm)", "Take-up capstan = motor (DD, shaft 2.5 mm)", 2.5),
                new MechPart("Capstan supply (gred 2,3 mm)", "Supply capstan (shaft 2.3 mm)", 2.3),
                new MechPart("Pinch roller (11 mm)", "Pinch roller (11 mm)", 11),
            },
            InterFlywheelBelt = (46.75, 2.5, 232),
            Models = ["BX-300","CR-4","CR-5","CR-7","CR-40","ZX-5","MR-1"],
        },
        new()                        // CR-3, Cassette Deck 1 / 1.5, DR-1, DR-2, DR-10
        {
            Id = "sankyobd", Title = "Nakamichi Sankyo BD",
            Models = ["CR-3","Cassette Deck 1","Cassette Deck 1.5","DR-1","DR-2","DR-10"],
        },
        new()                        // BX-1, BX-2/100/125/150, MR-2, CR-1/2, RX-202, Cassette Deck 2, DR-3, DR-8
        {
            Id = "sankyosd", Title = "Nakamichi Sankyo SD",
            Models = ["BX-1","BX-2","BX-100","BX-125","BX-150","MR-2","CR-1","CR-2","RX-202",
                      "Cassette Deck 2","DR-3","DR-8"],
        },
        new()                        // ZX-9
        {
            Id = "zx9", Title = "Nakamichi ZX-9 DD",
            Models = ["ZX-9"],
            Parts =
            {
                new MechPart("Capstan take-up = motor (DD, gred 2,5 mm)", "Take-up capstan = motor (DD, shaft 2.5 mm)", 2.5),
                new MechPart("Capstan supply (gred 3,0 mm)", "Supply capstan (shaft 3.0 mm)", 3.0),
                new MechPart("Pinch roller (11 mm)", "Pinch roller (11 mm)", 11),
            },
            InterFlywheelBelt = (48.15, 3.0, 220),
        },
        new()                        // Dragon
        {
            Id = "dragon", Title = "Nakamichi Dragon",
            Models = ["Dragon"],
            Parts = { new MechPart("Capstan take-up = motor 1 (DD, gred 2,8 mm)", "Take-up capstan = motor 1 (DD, shaft 2.8 mm)", 2.8),
                      new MechPart("Capstan supply = motor 2 (DD, gred 3,0 mm)", "Supply capstan = motor 2 (DD, shaft 3.0 mm)", 3.0),
                      new MechPart("Pinch roller (11 mm)", "Pinch roller (11 mm)", 11) },
            ReelDrive = (6.0, 18.0, 25.0, 6.5),
        },
    ];
}
