namespace TalriNor.Core;

/// <summary>Merilna točka frekvenčnega odziva v času.</summary>
public readonly record struct FrPoint(double T, double F, double Db);
