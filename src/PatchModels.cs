namespace AAEmuLauncher;

/// <summary>A verify-cache entry: size, modification time and hash of a file.</summary>
public sealed record CacheEntry(long Size, long MtimeTicks, string Sha256);

/// <summary>One progress report of a patch stage.</summary>
public readonly record struct PatchProgress(PatchStage Stage, double Fraction, long Done, long Total);
