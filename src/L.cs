/*
 * Supplies every launcher string in four languages from one in-memory table and publishes the
 * chosen language into the WPF application resources. The table rows become a key-to-translations
 * dictionary once, when the class is first used. T reads that dictionary for the current language
 * and can format arguments into the text, while Apply switches the current language and then
 * rewrites one resource entry per key. FromGameCode maps the game's own language code to a
 * launcher language, giving "ru" for any code other than the three it lists. Apply writes into
 * Application.Current.Resources, so an application object must already exist when it runs.
 */
using System.Globalization;
using System.Windows;

namespace AAEmuLauncher;

/// <summary>
/// Язык лаунчера. XAML берёт строки через {DynamicResource S.*} — Apply меняет
/// их все целиком и интерфейс обновляется сам, без перезапуска.
///
/// Порядок колонок — ru, uk, en, zh. Любой неизвестный язык
/// откатывается на русский.
/// </summary>
internal static class L
{
    /// <summary>
    /// Column order of the language codes: position i here is column i+1 of each Table row. Once
    /// the key column is dropped, "ru" reads the first translation and "zh" the fourth. Adding a
    /// language means adding its code here and a translation at the same position in every row. A
    /// row shorter than this list would make T throw IndexOutOfRangeException for that key once the
    /// new language is active.
    /// </summary>
    private static readonly string[] Langs = ["ru", "uk", "en", "zh"];
    /// <summary>
    /// Starts as "ru", so T already returns Russian text before Apply is first called. Only Apply
    /// can change it, and Apply only ever stores one of the codes in Langs, so the value always
    /// names an existing column.
    /// </summary>
    public static string Lang { get; private set; } = "ru";

    /// <summary>
    /// Переводит код языка игры в язык лаунчера; любой нераспознанный код
    /// даёт русский.
    /// </summary>
    public static string FromGameCode(string gameCode) => gameCode switch
    {
        "de" => "uk",
        "en_us" => "en",
        "zh_cn" => "zh",
        _ => "ru",
    };

    // Строки лаунчера.
    //                               ru                    uk                    en                    zh
    private static readonly string[][] Table =
    [
        ["LangLabel",       "Язык",                  "Мова",                   "Language",                "语言"],
        ["Settings",        "Настройки",             "Налаштування",           "Settings",                "设置"],
        ["Minimize",        "Свернуть",              "Згорнути",               "Minimize",                "最小化"],
        ["Close",           "Закрыть",               "Закрити",                "Close",                   "关闭"],
        ["Welcome",         "Добро пожаловать",      "Ласкаво просимо",        "Welcome",                 "欢迎"],
        ["Login",           "_Логин",                "_Логін",                 "_Login",                  "账号(_L)"],
        ["Password",        "_Пароль",               "_Пароль",                "_Password",               "密码(_P)"],
        ["Remember",        "Запомнить меня",        "Запам'ятати мене",       "Remember me",             "记住我"],
        ["Enter",           "Войти",                 "Увійти",                 "Sign in",                 "登录"],
        ["Forgot",          "Забыли пароль?",        "Забули пароль?",         "Forgot password?",        "忘记密码？"],
        ["CreateAccount",   "Создать аккаунт",       "Створити акаунт",        "Create account",          "创建账号"],
        ["Chronicle",       "Летопись",              "Літопис",                "Chronicle",               "编年史"],
        ["AllNews",         "Вся летопись на сайте", "Увесь літопис на сайті", "Full chronicle on the website","在网站上查看全部"],
        ["NoNews",          "Новостей пока нет.",    "Новин поки немає.",      "No news yet.",            "暂无新闻。"],
        ["Logout",          "Выйти",                 "Вийти",                  "Sign out",                "退出"],
        ["CheckingServer",  "Проверяем сервер…",     "Перевіряємо сервер…",    "Checking server…",        "正在检查服务器…"],
        ["InstallTitle",    "Куда установить игру",   "Куди встановити гру",   "Where to install",        "安装位置"],
        ["InstallText",     "Лаунчер скачает клиент (около 63 ГБ) в эту папку. Если игра уже установлена, укажи её папку — докачаются только отличия.",
                            "Лаунчер завантажить клієнт (близько 63 ГБ) у цю теку. Якщо гру вже встановлено, вкажи її теку — докачаються лише відмінності.",
                            "The launcher will download the client (about 63 GB) into this folder. If the game is already installed, pick its folder — only the differences will be downloaded.",
                            "启动器会将客户端（约 63 GB）下载到此文件夹。如果游戏已安装，请选择其文件夹，只会下载差异部分。"],
        ["GameFolder",      "_Папка игры",           "_Тека гри",              "_Game folder",            "游戏文件夹(_G)"],
        ["GameFolderPlain", "Папка игры",            "Тека гри",               "Game folder",             "游戏文件夹"],
        ["Browse",          "Выбрать…",              "Вибрати…",               "Browse…",                 "浏览…"],
        ["InstallHere",     "Установить сюда",       "Встановити сюди",        "Install here",            "安装到这里"],
        ["SettingsHint",    "Выбери пустую папку или папку, где уже лежит игра (в ней будут Bin64 и game). Лаунчер сверит файлы и докачает недостающие.",
                            "Обери порожню теку або теку, де вже є гра (у ній будуть Bin64 і game). Лаунчер звірить файли й докачає відсутні.",
                            "Pick an empty folder or the folder where the game already is (it will contain Bin64 and game). The launcher will verify files and download what's missing.",
                            "请选择空文件夹或已有游戏的文件夹（其中包含 Bin64 和 game）。启动器会校验文件并下载缺失部分。"],
        ["DarkTheme",       "Тёмная тема интерфейса игры (пробная)", "Темна тема інтерфейсу гри (пробна)", "Dark game interface theme (experimental)", "游戏界面深色主题（试验）"],
        ["DarkThemeHint",   "Лаунчер заменит около 150 файлов оформления. Тема применится при следующем запуске игры.",
                            "Лаунчер замінить близько 150 файлів оформлення. Тема застосується під час наступного запуску гри.",
                            "The launcher will replace about 150 interface files. The theme takes effect the next time the game starts.",
                            "启动器将替换约 150 个界面文件，主题在下次启动游戏时生效。"],
        ["Recheck",         "Проверить файлы заново","Перевірити файли знову", "Verify files again",        "重新校验文件"],
        ["Version",         "Лаунчер {0}",           "Лаунчер {0}",            "Launcher {0}",            "启动器 {0}"],
        ["UpdChecking",     "Проверяю новую версию лаунчера…", "Перевіряю нову версію лаунчера…", "Checking for launcher updates…", "正在检查启动器更新…"],
        ["UpdFound",        "Найдена версия {0} — скачиваю…", "Знайдено версію {0} — завантажую…", "Version {0} found — downloading…", "发现新版本 {0}，正在下载…"],
        ["UpdRestart",      "Устанавливаю обновление и перезапускаю лаунчер…", "Встановлюю оновлення й перезапускаю лаунчер…", "Installing the update and restarting…", "正在安装更新并重启启动器…"],
        ["UpdLatest",       "Установлена последняя версия лаунчера", "Встановлено останню версію лаунчера", "You have the latest launcher", "启动器已是最新版本"],
        ["UpdFailed",       "Не удалось проверить обновление лаунчера", "Не вдалося перевірити оновлення лаунчера", "Couldn't check for launcher updates", "无法检查启动器更新"],
        ["UpdBroken",       "Обновление лаунчера повреждено, попробуй позже.", "Оновлення лаунчера пошкоджене, спробуй пізніше.", "The launcher update is corrupted, try again later.", "启动器更新已损坏，请稍后重试。"],
        ["EnterCreds",      "Введи логин и пароль.",  "Введи логін і пароль.",  "Enter your login and password.", "请输入账号和密码。"],
        ["BadLogin",        "Неверный логин или пароль.", "Невірний логін або пароль.", "Wrong login or password.", "账号或密码错误。"],
        ["TooMany",         "Слишком много попыток, подожди немного.", "Забагато спроб, зачекай трохи.", "Too many attempts, please wait a little.", "尝试次数过多，请稍候。"],
        ["Banned",          "Аккаунт заблокирован.",  "Акаунт заблоковано.",    "This account is banned.", "账号已被封禁。"],
        ["AuthError",       "Сервер авторизации ответил {0}.", "Сервер авторизації відповів {0}.", "The login server returned {0}.", "登录服务器返回 {0}。"],
        ["NoConnection",    "Нет связи с сервером",   "Немає зв'язку з сервером","No connection to the server","无法连接服务器"],
        ["WorldOpen",       "Мир открыт",            "Світ відкрито",          "World is open",           "世界已开放"],
        ["WorldClosed",     "Мир закрыт",            "Світ закрито",           "World is closed",         "世界已关闭"],
        ["InGame",          "В игре: {0}",           "У грі: {0}",             "Online: {0}",             "在线：{0}"],
        ["ChooseFolder",    "Выбери, куда установить игру", "Обери, куди встановити гру", "Choose where to install the game", "请选择游戏安装位置"],
        ["FileList",        "Загружаем список файлов", "Завантажуємо список файлів", "Downloading the file list", "正在下载文件列表"],
        ["Checking",        "Проверяем файлы клиента", "Перевіряємо файли клієнта",  "Verifying client files",  "正在校验客户端文件"],
        ["Downloading",     "Докачиваем файлы клиента", "Докачуємо файли клієнта",   "Downloading client files", "正在下载客户端文件"],
        ["NoUpdates",       "Обновлений пока нет",   "Оновлень поки немає",    "No updates yet",          "暂无更新"],
        ["AllChecked",      "Все файлы проверены",   "Усі файли перевірено",   "All files verified",      "所有文件已校验"],
        ["Ready",           "Клиент готов к игре",   "Клієнт готовий до гри",  "Ready to play",           "客户端已就绪"],
        ["Paused",          "Пауза — продолжим с места остановки", "Пауза — продовжимо з місця зупинки", "Paused — will resume where it stopped", "已暂停，将从中断处继续"],
        ["UpdateServerError", "Сервер обновлений не ответил{0}. Нажми «Повторить» — докачка продолжится.", "Сервер оновлень не відповів{0}. Натисни «Повторити» — докачування продовжиться.", "The update server did not respond{0}. Press “Retry” to continue.", "更新服务器无响应{0}。点击“重试”继续下载。"],
        ["ErrCode",         " (код {0})",            " (код {0})",             " (code {0})",             "（代码 {0}）"],
        ["Of",              "{0} из {1}",            "{0} з {1}",              "{0} of {1}",              "{0} / {1}"],
        ["Gb",              "ГБ",                    "ГБ",                     "GB",                      "GB"],
        ["Mb",              "МБ",                    "МБ",                     "MB",                      "MB"],
        ["MbPerSec",        "МБ/с",                  "МБ/с",                   "MB/s",                    "MB/s"],
        ["NotFound",        "Не найден {0}",         "Не знайдено {0}",        "{0} not found",           "未找到 {0}"],
        ["SigningIn",       "Вход…",                 "Вхід…",                  "Signing in…",             "正在登录…"],
        ["Launched",        "Игра запущена",         "Гру запущено",           "Game started",            "游戏已启动"],
        ["LaunchedLangLater","Игра запущена. Язык применится со следующего запуска","Гру запущено. Мова застосується з наступного запуску","Game started. The language will apply on the next launch","游戏已启动。语言将在下次启动时生效"],
        ["PasswordRejected","Пароль не подошёл — войди заново.", "Пароль не підійшов — увійди знову.", "The password didn't work — please sign in again.", "密码无效，请重新登录。"],
        ["CantCreateFolder","Не удалось создать папку: {0}", "Не вдалося створити теку: {0}", "Couldn't create the folder: {0}", "无法创建文件夹：{0}"],
        ["PlayPlay",        "Играть",                "Грати",                  "Play",                    "开始游戏"],
        ["PlayPause",       "Пауза",                 "Пауза",                  "Pause",                   "暂停"],
        ["PlayResume",      "Продолжить",            "Продовжити",             "Resume",                  "继续"],
        ["PlayRetry",       "Повторить",             "Повторити",              "Retry",                   "重试"],
        ["BadPath",         "Некорректный путь.",    "Некоректний шлях.",      "Invalid path.",           "路径无效。"],
        ["FullPath",        "Укажи полный путь, например {0}.", "Вкажи повний шлях, наприклад {0}.", "Enter a full path, for example {0}.", "请输入完整路径，例如 {0}。"],
        ["LinkFolder",      "{0} — ссылка на другую папку. Выбери обычную папку без ссылок.", "{0} — посилання на іншу теку. Обери звичайну теку без посилань.", "{0} is a link to another folder. Pick a regular folder without links.", "{0} 是指向其他文件夹的链接。请选择不含链接的普通文件夹。"],
        ["DriveUnavailable","Диск {0} недоступен.",  "Диск {0} недоступний.",  "Drive {0} is unavailable.","磁盘 {0} 不可用。"],
        ["FreeSpace",       "Свободно на диске {0}: {1:0} ГБ, клиенту нужно около 63 ГБ.", "Вільно на диску {0}: {1:0} ГБ, клієнту потрібно близько 63 ГБ.", "Free on drive {0}: {1:0} GB, the client needs about 63 GB.", "磁盘 {0} 可用 {1:0} GB，客户端约需 63 GB。"],
        ["NoSpace",         "Не хватает места на диске: освободи место или выбери другой диск.", "Бракує місця на диску: звільни місце або обери інший диск.", "Not enough disk space: free some up or pick another drive.", "磁盘空间不足：请清理空间或选择其他磁盘。"],
        ["LinkedInstall",   "Папка {0} — ссылка на другую установку игры, обновление изменило бы её файлы. Выбери для игры обычную папку без ссылок.", "Тека {0} — посилання на іншу інсталяцію гри, оновлення змінило б її файли. Обери для гри звичайну теку без посилань.", "Folder {0} links to another game installation; updating would change its files. Pick a regular folder without links.", "文件夹 {0} 链接到另一个游戏安装，更新会修改其文件。请选择不含链接的普通文件夹。"],
        ["BadManifestPath", "Недопустимый путь в манифесте: {0}", "Неприпустимий шлях у маніфесті: {0}", "Invalid path in the manifest: {0}", "清单中的路径无效：{0}"],
        ["EmptyManifest",   "Пустой манифест обновлений.", "Порожній маніфест оновлень.", "The update manifest is empty.", "更新清单为空。"],
        ["Checksum",        "Контрольная сумма не совпала: {0}", "Контрольна сума не збіглася: {0}", "Checksum mismatch: {0}", "校验和不匹配：{0}"]
    ];

    /// <summary>
    /// Built from Table during type initialization, so Table must stay declared above this field:
    /// static initializers run in text order, and Table would still be null here otherwise.
    /// ToDictionary throws on a repeated key, which would surface as a TypeInitializationException
    /// on the first use of L, so every key in Table must be unique. The range r[1..] produces a new
    /// array for each row without its key, which leaves the translations indexed exactly like
    /// Langs.
    /// </summary>
    private static readonly Dictionary<string, string[]> ByKey = Table
        .ToDictionary(r => r[0], r => r[1..]);

    /// <summary>Значение по ключу для текущего языка — с аргументами или без.</summary>
    public static string T(string key, params object[] args)
    {
        // Picks the column by the position of Lang in Langs. For example, with Lang "en" the index
        // is 2, and key "Login" yields "_Login". If Lang were not in the list, IndexOf would
        // return -1 and Math.Max would turn it into 0, the Russian column. An unknown key is not
        // guarded: the dictionary indexer throws KeyNotFoundException.
        var s = ByKey[key][Math.Max(0, Array.IndexOf(Langs, Lang))];
        // With no arguments the text is returned unchanged, including placeholders such as "{0}".
        // With arguments it is formatted using the current culture, so number layout follows the
        // user's regional settings. For example, T("FreeSpace", "D:", 12.6) with Lang "en" gives
        // "Free on drive D: 13 GB, the client needs about 63 GB." because "{1:0}" rounds to a
        // whole number. Passing fewer arguments than the text has placeholders throws
        // FormatException.
        return args.Length == 0 ? s : string.Format(CultureInfo.CurrentCulture, s, args);
    }

    /// <summary>Подставляет выбранный язык во все ресурсы лаунчера.</summary>
    public static void Apply(string lang)
    {
        // Any code outside Langs, including null, falls back to "ru". Lang must be set before the
        // loop below, because T reads it to choose the column for every key.
        Lang = Array.IndexOf(Langs, lang) >= 0 ? lang : "ru";
        // Writes one resource entry per table key, named "S." plus the key, and replaces earlier
        // values. Replacing them is what lets DynamicResource references in XAML pick up the new
        // text without reloading windows. Because T is called here without arguments, entries such
        // as "S.Version" hold the raw pattern with its "{0}" placeholder still in place.
        foreach (var key in ByKey.Keys)
            Application.Current.Resources["S." + key] = T(key);
    }
}
