/*
 * Drives the launcher window through sign-in, self-update, game patching and game start. On load
 * it restores saved credentials, polls server status every 30 seconds, and runs the launcher
 * self-update before any patch is allowed to start. One Play button acts by PlayState: Working
 * cancels the patch, Paused or Failed restarts it, NeedFolder opens the install overlay and Ready
 * signs in afresh and starts the game. Status and progress texts are kept as functions so that
 * RenderTexts can redraw them after a language switch. A patch run may touch the screen only while
 * its token is still the one held in _patchCts.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace AAEmuLauncher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Disposed when the window closes; its Http client is also handed to SelfUpdate and Patcher.
    /// </summary>
    private readonly Api _api = new();
    /// <summary>
    /// Started only in OnLoadedAsync; each tick asks the server for its status again.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Together with _speedBytes it measures download speed, and it is restarted on every stage
    /// change and after each speed sample.
    /// </summary>
    private readonly Stopwatch _speedClock = new();
    /// <summary>
    /// Token of the patch run that currently owns the screen, or null. StartPatch compares it by
    /// reference to tell whether its own run was replaced or stopped.
    /// </summary>
    private CancellationTokenSource? _patchCts;
    /// <summary>
    /// Replaced whole through with-expressions and written out by SaveSettings after each change.
    /// </summary>
    private Settings _settings = Settings.Load();
    private string _username = "";
    /// <summary>
    /// Plain password kept in memory so every launch can sign in again; cleared on logout or when
    /// the server rejects it.
    /// </summary>
    private string _password = "";
    /// <summary>
    /// Set once the self-update check ends, whether it succeeded or not; until then ShowMain shows
    /// the checking text instead of patching.
    /// </summary>
    private bool _updateChecked;

    // StatusText and ProgressText show translatable status with stage-specific text
    // (progress percentage, transfer speed). Stored as functions - when the user
    // switches the language, re-render on them immediately.
    private Func<string> _statusText = () => "";
    private Func<string> _progressText = () => "";

    /// <summary>
    /// Starts as NeedFolder, the enum's first member, until SetState is called.
    /// </summary>
    private PlayState _state;
    /// <summary>
    /// Null makes the next progress report count as a new stage.
    /// </summary>
    private PatchStage? _lastStage;
    private long _speedBytes;
    /// <summary>
    /// Bytes per second; while it is 0 the speed part of the progress text is left out.
    /// </summary>
    private double _speed;

    // Последний ответ о состоянии сервера; null - сервер недоступен.
    private ServerStatus? _server;
    /// <summary>
    /// Tells "not asked yet" apart from a null _server; until it is set, RenderTexts leaves the
    /// world indicator as the XAML drew it.
    /// </summary>
    private bool _serverChecked;

    public MainWindow()
    {
        // Runs before InitializeComponent, so the language is set before any control exists.
        L.Apply(L.FromGameCode(_settings.Language));
        InitializeComponent();
        // Restores the last username; the language radio whose Tag matches the saved code is
        // checked, with LangRu when none matches.
        LoginUser.Text = _settings.Username;
        (new[] { LangRu, LangUa, LangEn, LangZh }.FirstOrDefault(r => (string)r.Tag == _settings.Language) ?? LangRu)
            .IsChecked = true;
        RenderTexts();

        Loaded += async (_, _) => await OnLoadedAsync();
        // Cancelling first stops the patch run before the HTTP client it uses is disposed.
        Closed += (_, _) => { _patchCts?.Cancel(); _api.Dispose(); };
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
    }

    private async Task OnLoadedAsync()
    {
        SelfUpdate.CleanupOld();

        // Automatic sign-in needs a saved username and a password that can still be unprotected.
        // No server call happens here; the password is first tested when Play launches the game.
        var password = Credentials.Unprotect(_settings.SavedPassword);
        if (_settings.Username.Length > 0 && password != null)
            ShowMain(_settings.Username, password);
        else
            ShowLogin();

        _statusTimer.Start();
        _ = RefreshStatusAsync();        // no need to wait for the server before starting the check

        // Self-update BEFORE any patch: if a new version of the launcher is on the
        // server, we update and restart - the new version will then do the patch
        // itself. If the server is unreachable - we carry on; that is no reason
        // to refuse to play.
        try
        {
            // True means a newer launcher is in place, so the app shuts down before StartPatch
            // below can run.
            if (await SelfUpdate.TryUpdateAsync(_api.Http, text => UpdateText.Text = text))
            {
                StopPatch();
                Application.Current.Shutdown();
                return;
            }
            UpdateText.Text = L.T("UpdLatest");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
            or LauncherException or OperationCanceledException or System.Text.Json.JsonException)
        {
            UpdateText.Text = L.T("UpdFailed");
            UpdateText.ToolTip = ex.Message;
        }

        // Set on both success and failure; a sign-in after this point makes ShowMain start
        // patching at once.
        _updateChecked = true;
        // Патчить - только если дошли до главной: на экране входа начинать закачку
        // вредно (пароль запускает её уже после входа).
        if (MainView.Visibility == Visibility.Visible)
            StartPatch();

        // A status text about the update doesn't need to stay on screen forever - four
        // seconds, so that it can be read, and that's enough.
        await Task.Delay(TimeSpan.FromSeconds(4));
        // Only the text is cleared; a tooltip set by a failed update stays.
        UpdateText.Text = "";
    }

    // ─────────── sign-in ───────────

    private void ShowLogin(string? error = null)
    {
        MainView.Visibility = SettingsOverlay.Visibility = MainTools.Visibility = TitleBrand.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
        // Makes Enter submit the login form; ShowMain turns this off again.
        LoginButton.IsDefault = true;
        if (error != null)
            ShowLoginError(error);
        // Focus goes to the password box when a username is already filled in.
        if (LoginUser.Text.Length > 0) LoginPass.Focus(); else LoginUser.Focus();
    }

    private void ShowLoginError(string text)
    {
        LoginError.Text = text;
        LoginError.Visibility = Visibility.Visible;
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        var username = LoginUser.Text.Trim();
        // The username is trimmed before the check, the password is not.
        if (username.Length == 0 || LoginPass.Password.Length == 0)
        {
            ShowLoginError(L.T("EnterCreds"));
            return;
        }

        // Disabled during the request to block a second submit; the finally block re-enables it on
        // success and on failure.
        LoginButton.IsEnabled = false;
        try
        {
            var reply = await _api.LoginAsync(username, LoginPass.Password);
            // The name returned by the server replaces the typed one; without Remember the stored
            // password is emptied.
            _settings = _settings with
            {
                Username = reply.Username,
                SavedPassword = Remember.IsChecked == true ? Credentials.Protect(LoginPass.Password) : "",
            };
            SaveSettings();
            // ShowMain receives the password before the box is cleared.
            ShowMain(reply.Username, LoginPass.Password);
            LoginPass.Clear();
        }
        catch (Exception ex) when (ex is LauncherException or HttpRequestException or OperationCanceledException)
        {
            ShowLoginError(ex.Message);
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        // The patch is stopped first so it cannot update the screen after logout; the username
        // stays saved and only the password is dropped.
        StopPatch();
        _password = "";
        _settings = _settings with { SavedPassword = "" };
        SaveSettings();
        LoginError.Visibility = Visibility.Collapsed;
        ShowLogin();
    }

    private void OnRegister(object sender, RoutedEventArgs e) => Open(Config.SiteUrl + "/Register");
    private void OnForgot(object sender, RoutedEventArgs e) => Open("https://discord.gg/your-invite");

    // ─────────── main screen ───────────

    private void ShowMain(string username, string password)
    {
        _username = username;
        _password = password;
        AccountName.Text = username;
        // Needs a non-empty name: slicing the first character of an empty string throws.
        Avatar.Text = username[..1].ToUpperInvariant();
        LoginView.Visibility = Visibility.Collapsed;
        LoginButton.IsDefault = false;          // Enter becomes "Play", not "Login"
        MainView.Visibility = MainTools.Visibility = TitleBrand.Visibility = Visibility.Visible;

        // News loads in the background and is not awaited, so the main view shows at once.
        _ = LoadNewsAsync();

        // Before the update check has ended, patching is left to OnLoadedAsync, which starts it
        // once MainView is visible.
        if (_updateChecked)
            StartPatch();
        else
            SetState(PlayState.Working, () => L.T("UpdChecking"));
    }

    private async Task LoadNewsAsync()
    {
        var news = await _api.NewsAsync();
        NewsList.ItemsSource = news;
        // The placeholder is visible only when the server returns an empty list.
        NewsEmpty.Visibility = news.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnAllNews(object sender, RoutedEventArgs e) => Open(Config.SiteUrl + "/#chronicle");

    private async Task RefreshStatusAsync()
    {
        // Called both at load and by the timer; the reply is stored and drawn by RenderTexts.
        _server = await _api.StatusAsync();
        _serverChecked = true;
        RenderTexts();
    }

    // ─────────── common display ───────────

    private void RenderTexts()
    {
        // Three version parts are shown, for example 1.2.3 for 1.2.3.0.
        VersionText.Text = L.T("Version", Assembly.GetEntryAssembly()!.GetName().Version!.ToString(3));
        StatusText.Text = _statusText();
        ProgressText.Text = _progressText();
        // Ready and NeedFolder both fall to the default label.
        PlayLabel.Text = L.T(_state switch
        {
            PlayState.Working => "PlayPause",
            PlayState.Paused => "PlayResume",
            PlayState.Failed => "PlayRetry",
            _ => "PlayPlay",
        });

        // World status is skipped until the first status reply has arrived.
        if (!_serverChecked)
            return;
        var info = _server;
        // Three fills: one for no reply, one for an online world, one for a closed one.
        WorldDot.Fill = new SolidColorBrush(info == null
            ? Color.FromRgb(0x5C, 0x65, 0x85)
            : info.Online ? Color.FromRgb(0x2E, 0x8B, 0x5E) : Color.FromRgb(0xB3, 0x26, 0x1E));
        WorldText.Text = L.T(info == null ? "NoConnection" : info.Online ? "WorldOpen" : "WorldClosed");
        // The player count appears only when the reply carries one.
        OnlineText.Text = info?.Players is int players ? L.T("InGame", players) : "";
    }

    // ─────────── patching ───────────

    private void StopPatch()
    {
        // The field is cleared before cancelling, so the cancelled run finds it no longer owns
        // _patchCts and returns without showing Paused.
        var cts = _patchCts;
        _patchCts = null;
        cts?.Cancel();
    }

    /// <summary>
    /// async void because event handlers and other methods call it without awaiting.
    /// </summary>
    private async void StartPatch()
    {
        // Without a folder there is nothing to patch; Play then opens the install screen.
        if (_settings.GameDir.Length == 0)
        {
            SetState(PlayState.NeedFolder, () => L.T("ChooseFolder"));
            return;
        }

        // Any earlier run is stopped and disowned before the new token is stored.
        StopPatch();
        var cts = _patchCts = new CancellationTokenSource();
        // Makes the first progress report of this run reset the speed counters.
        _lastStage = null;
        Bar.Value = 0;
        SetState(PlayState.Working, () => L.T("FileList"));
        try
        {
            // The result picks the final text: null gives NoUpdates, 0 gives AllChecked, any other
            // count, for example 12, gives Ready.
            var written = await new Patcher(_api.Http, _settings.GameDir, _settings.Theme)
                .RunAsync(new Progress<PatchProgress>(OnPatchProgress), cts.Token);
            // A patch stopped by StopPatch no longer owns the field and leaves the screen alone.
            if (_patchCts != cts)
                return;
            Bar.Value = 1;
            SetProgress(() => "");
            SetState(PlayState.Ready, () => L.T(written switch { null => "NoUpdates", 0 => "AllChecked", _ => "Ready" }));
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or LauncherException
            or IOException or UnauthorizedAccessException)
        {
            if (_patchCts != cts)
                return;
            // Cancelled while it still owns the field means Pause from Play.
            if (ex is OperationCanceledException)
                SetState(PlayState.Paused, () => L.T("Paused"));
            else if (ex is HttpRequestException http)
                SetState(PlayState.Failed, () => L.T("UpdateServerError",
                    http.StatusCode is { } code ? L.T("ErrCode", (int)code) : ""));
            else
                SetState(PlayState.Failed, () => ex.Message);
        }
    }

    private async Task LaunchAsync()
    {
        // Game executable inside the chosen folder; a missing file leaves the state Failed, so
        // Play then restarts the patch.
        var exe = Path.Combine(_settings.GameDir, Config.GameExe);
        if (!File.Exists(exe))
        {
            SetState(PlayState.Failed, () => L.T("NotFound", exe));
            return;
        }

        // Every start signs in afresh, since the game needs a new token.
        SetState(PlayState.Ready, () => L.T("SigningIn"));
        LoginReply reply;
        try
        {
            // Uses the name and password stored by ShowMain, so a saved password is first checked
            // against the server here.
            reply = await _api.LoginAsync(_username, _password);
        }
        catch (LauncherException ex) when (ex.AuthFailed)
        {
            // The password no longer works, so it is forgotten as on sign-out.
            _password = "";
            _settings = _settings with { SavedPassword = "" };
            SaveSettings();
            ShowLogin(L.T("PasswordRejected"));
            return;
        }
        catch (Exception ex) when (ex is LauncherException or HttpRequestException or OperationCanceledException)
        {
            // The state stays Ready, so Play tries again.
            SetState(PlayState.Ready, () => ex.Message);
            return;
        }

        // False while the game has not written its system.cfg yet.
        var langApplied = GameLocale.Apply(SelectedLanguage());
        // Host, port, name and token all come from this launch's sign-in reply; the game runs from
        // its own folder.
        Process.Start(new ProcessStartInfo(exe,
            $"-t +auth_ip {reply.Host} -auth_port {reply.Port} -uid {reply.Username} -token {reply.Token}")
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        });
        SetState(PlayState.Ready, () => L.T(langApplied ? "Launched" : "LaunchedLangLater"));
    }

    private void OnPatchProgress(PatchProgress p)
    {
        // The bar follows every report, whatever the stage.
        Bar.Value = p.Fraction;
        if (p.Stage != _lastStage)
        {
            // A new stage - reset the speed (bytes for it have already been downloaded,
            // old speed has no meaning here) and don't get stuck on the previous stage's text.
            _lastStage = p.Stage;
            _speedClock.Restart();
            _speedBytes = p.Done;
            _speed = 0;
        }

        switch (p.Stage)
        {
        case PatchStage.Manifest:
            _statusText = () => L.T("FileList");
            StatusText.Text = _statusText();
            // While the file list loads only the size received so far is shown.
            SetProgress(() => Size(p.Done));
            break;
        case PatchStage.Checking:
            _statusText = () => L.T("Checking");
            StatusText.Text = _statusText();
            // For example, a fraction of 0.25 with 512 MiB of 2 GiB done reads as 25%, then "512
            // Mb" of "2.0 Gb" in the chosen language.
            SetProgress(() => $"{p.Fraction:P0}, {L.T("Of", Size(p.Done), Size(p.Total))}");
            break;
        case PatchStage.Downloading:
            _statusText = () => L.T("Downloading");
            StatusText.Text = _statusText();
            if (_speedClock.Elapsed.TotalSeconds >= 1)        // без скачка в первый же кадр
            {
                // Bytes since the last sample over the time since it; for example, 30 MiB in 1.5 s
                // gives 20 MiB per second.
                _speed = (p.Done - _speedBytes) / _speedClock.Elapsed.TotalSeconds;
                _speedBytes = p.Done;
                _speedClock.Restart();
            }
            // Copied to a local so the stored text function keeps this sample instead of reading
            // _speed later.
            var speed = _speed;
            SetProgress(() => $"{p.Fraction:P0}, {L.T("Of", Size(p.Done), Size(p.Total))}"
                + (speed > 0 ? $", {speed / 1048576:0} {L.T("MbPerSec")}" : ""));
            break;
        }
    }

    /// <summary>
    /// Below 1 GiB whole mebibytes are shown, so 524288000 becomes 500 Mb; from 1 GiB one decimal
    /// of gibibytes, so 1610612736 becomes 1.5 Gb.
    /// </summary>
    private static string Size(long bytes) => bytes < 1L << 30
        ? $"{bytes / 1048576.0:0} {L.T("Mb")}" : $"{bytes / (double)(1L << 30):0.0} {L.T("Gb")}";

    private void SetProgress(Func<string> text)
    {
        // Stored so that RenderTexts can redraw the same text in a new language.
        _progressText = text;
        ProgressText.Text = text();
    }

    private void SetState(PlayState state, Func<string> status)
    {
        _state = state;
        _statusText = status;
        // Failed status uses the Error brush, every other state uses Ink; FindResource throws if
        // the key is missing.
        StatusText.Foreground = (Brush)FindResource(state == PlayState.Failed ? "Error" : "Ink");
        RenderTexts();
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        switch (_state)
        {
        case PlayState.Working:
            // Cancels without clearing the field, so StartPatch's catch still owns it and switches
            // to Paused.
            _patchCts?.Cancel();
            break;
        case PlayState.Paused or PlayState.Failed:
            StartPatch();
            break;
        case PlayState.NeedFolder:
            ShowInstall();
            break;
        case PlayState.Ready:
            await LaunchAsync();
            break;
        }
    }

    /// <summary>
    /// Maps the checked radio's Tag to a GameLocale entry; First throws if no radio is checked or
    /// no code matches.
    /// </summary>
    private GameLanguage SelectedLanguage() => GameLocale.All.First(l =>
        l.Code == (string)new[] { LangRu, LangUa, LangEn, LangZh }.First(r => r.IsChecked == true).Tag);

    private void OnLanguageChecked(object sender, RoutedEventArgs e)
    {
        // The constructor checks a radio before the window is loaded; this skips that event so it
        // neither saves nor re-applies the language.
        if (!IsLoaded)
            return;
        _settings = _settings with { Language = (string)((System.Windows.Controls.RadioButton)sender).Tag };
        SaveSettings();
        L.Apply(L.FromGameCode(_settings.Language));
        RenderTexts();
        // The installation screen shows the result of the folder check - it has to be
        // rebuilt, otherwise the player would see a message in a language already discarded.
        if (InstallOverlay.Visibility == Visibility.Visible)
            UpdateInstallCheck();

        // An old sign-in error in the old language doesn't fit here.
        LoginError.Visibility = Visibility.Collapsed;
    }

    // ─────────── installation ───────────

    private void ShowInstall()
    {
        // Prefills the saved folder, or the default install path when none is saved yet.
        InstallPath.Text = _settings.GameDir.Length > 0 ? _settings.GameDir : InstallTarget.DefaultPath();
        UpdateInstallCheck();
        InstallOverlay.Visibility = Visibility.Visible;
        InstallPath.Focus();
    }

    // Checks the text box: text or «Install» button - depending on whether the folder is usable.
    private bool UpdateInstallCheck()
    {
        // A null error means the folder can be used; the info text is shown in either case.
        var error = InstallTarget.Check(InstallPath.Text, out var info);
        InstallInfo.Text = info;
        InstallError.Text = error ?? "";
        InstallError.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        InstallButton.IsEnabled = error == null;
        return error == null;
    }

    private void OnInstallPathChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Text changes made while the XAML is still loading are ignored.
        if (IsLoaded)
            UpdateInstallCheck();
    }

    private void OnInstallBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L.T("InstallTitle") };
        // The dialog opens in the typed folder if it exists, otherwise in its parent if that
        // exists.
        var parent = Path.GetDirectoryName(InstallPath.Text);
        if (Directory.Exists(InstallPath.Text)) dialog.InitialDirectory = InstallPath.Text;
        else if (parent != null && Directory.Exists(parent)) dialog.InitialDirectory = parent;

        if (dialog.ShowDialog(this) == true)
            InstallPath.Text = dialog.FolderName;
    }

    private void OnInstall(object sender, RoutedEventArgs e)
    {
        // Checked again so the button cannot act on a path that has turned unusable.
        if (!UpdateInstallCheck())
            return;

        // Stored trimmed and made absolute, so later settings hold a full path.
        var dir = Path.GetFullPath(InstallPath.Text.Trim());
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            InstallError.Text = L.T("CantCreateFolder", ex.Message);
            InstallError.Visibility = Visibility.Visible;
            return;
        }

        // The new folder is saved before patching starts in it.
        _settings = _settings with { GameDir = dir };
        SaveSettings();

        InstallOverlay.Visibility = Visibility.Collapsed;
        StartPatch();
    }

    // ─────────── settings ───────────

    private void OnSettings(object sender, RoutedEventArgs e) => OpenSettings();

    private void OpenSettings()
    {
        GameDirBox.Text = _settings.GameDir;
        // The theme is stored as "dark" or an empty string.
        DarkTheme.IsChecked = _settings.Theme == "dark";
        SettingsError.Visibility = Visibility.Collapsed;
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    private void OnCloseSettings(object sender, RoutedEventArgs e) => SettingsOverlay.Visibility = Visibility.Collapsed;

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L.T("GameFolderPlain") };
        if (Directory.Exists(_settings.GameDir))
            dialog.InitialDirectory = _settings.GameDir;
        if (dialog.ShowDialog(this) != true)
            return;

        // The same check as on the install screen; a rejected folder keeps the overlay open and
        // shows the error.
        var error = InstallTarget.Check(dialog.FolderName, out _);
        if (error != null)
        {
            SettingsError.Text = error;
            SettingsError.Visibility = Visibility.Visible;
            return;
        }
        GameDirBox.Text = dialog.FolderName;
        // Stored exactly as returned by the dialog, then patched at once.
        _settings = _settings with { GameDir = dialog.FolderName };
        SaveSettings();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        StartPatch();
    }

    // Switching the theme: the setting is saved, the overlay closes and the patch runs again.
    private void OnThemeToggle(object sender, RoutedEventArgs e)
    {
        // Theme is passed to Patcher, so a change means running the patch again.
        _settings = _settings with { Theme = DarkTheme.IsChecked == true ? "dark" : "" };
        SaveSettings();
        SettingsOverlay.Visibility = Visibility.Collapsed;
        StartPatch();
    }

    private void OnRecheck(object sender, RoutedEventArgs e)
    {
        SettingsOverlay.Visibility = Visibility.Collapsed;
        StartPatch();
    }

    // ─────────── window ───────────

    private void OnTitleDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the mouse button is held down.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void SaveSettings()
    {
        // Only IO and access errors are swallowed; other exceptions still propagate.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Not being able to save the settings is not a reason to forbid the game launching
        }
    }

    /// <summary>
    /// Shell execution hands the URL to the system's default handler.
    /// </summary>
    private static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Drives both the Play label in RenderTexts and the action in OnPlay.
    /// </summary>
    private enum PlayState { NeedFolder, Working, Paused, Ready, Failed }
}
