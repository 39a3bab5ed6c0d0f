/*
 * Records for the site API's JSON replies; Api.LoginAsync checks the nullable login fields before
 * returning.
 */
namespace AAEmuLauncher;

public sealed record ServerStatus(bool Online, int? Players);

public sealed record NewsItem(string Date, string Title, string Text);

public sealed record LoginReply(string? Username, string? Token, int ExpiresIn, string? Host, int Port, string? Error);
