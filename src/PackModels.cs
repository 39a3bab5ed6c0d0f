using System.Collections.Generic;

namespace AAEmuLauncher;

/// <summary>One content pack: a run of files starting at First.</summary>
public sealed record PackInfo(int Id, int First, int Count, long Size);

/// <summary>The parsed pack list.</summary>
public sealed record PackList(string Version, List<PackInfo> Packs);
