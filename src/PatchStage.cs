namespace AAEmuLauncher;

/// <summary>Этап обновления клиента игры.</summary>
public enum PatchStage
{
    /// <summary>
    /// Stages are numbered in the order listed, starting at zero.
    /// </summary>
    Manifest = 0,
    Checking = 1,
    Downloading = 2,
    Done = 3,
}
