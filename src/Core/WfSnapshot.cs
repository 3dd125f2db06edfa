/*
 * Plain measurement readings with validity and settling flags.
 */
namespace TalriNor.Core;

public struct WfSnapshot
{
    public bool Valid, Settling;
    public double LevelDb, SpeedHz, SpeedPct, Wrms, Wpeak, Urms;
}
