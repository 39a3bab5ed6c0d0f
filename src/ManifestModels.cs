using System.Collections.Generic;

namespace AAEmuLauncher;

/// <summary>One file in the manifest.</summary>
public sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>The parsed manifest.</summary>
public sealed record Manifest(string Version, List<ManifestFile> Files);
