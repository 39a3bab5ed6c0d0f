namespace AAEmuLauncher;

/// <summary>Фиксированные настройки портала и клиента игры.</summary>
internal static class Config
{
    public const string SiteUrl = "https://www.game-portal.example";

    // Отпечаток SHA-256 сертификата сайта.
    public const string CertSha256 =
        "AAEE00878835DC5CDCA9353C3F0F6DAD30245439482B998161F50A01B609F29F";

    // Сообщество игроков.
    public const string DiscordUrl = "https://discord.gg/EXAMPLE";

    // Относительный путь внутри папки игры.
    public const string GameExe = @"Bin64\archeage.exe";
}
