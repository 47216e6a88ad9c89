namespace BriviNix;

using System.ComponentModel;
using System.Drawing.Text;
using System.Text.Json;

/// <summary>
/// Persisted editor settings. Stored as JSON under
/// %APPDATA%\BriviNix\settings.json.
/// </summary>
public class AppSettings
{
    // %APPDATA% in production; overridable so tests / portable builds don't
    // touch a real machine's settings. Read once.
    private static readonly string CustomFolder = Environment.GetEnvironmentVariable("BRIVINIX_DATA_DIR") is { Length: > 0 } d ? d : null;

    /// <summary>
    /// BRIVINIX_DATA_DIR is used only when it is set and non-empty; otherwise the settings live in
    /// the roaming BriviNix folder.
    /// </summary>
    public static readonly string Folder = CustomFolder
        ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriviNix");

    private static readonly string FilePath = Path.Combine(Folder, "settings.json");

    // 2 = default font upgraded to Cascadia Mono / Cascadia Code.
    // Bump alongside any migration logic in Upgrade().
    private const int CurrentVersion = 2;

    /// <summary>
    /// Enums are written by member name, not number. Renaming a member makes its old value fail to
    /// load, and Load then falls back to defaults for the whole file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>
    /// True when the data folder came from BRIVINIX_DATA_DIR.
    /// </summary>
    public static bool IsCustomFolder => CustomFolder != null;

    // The settings folder moved from Scribe\ to BriviNix\ at the time of the
    // rename. Carry the old file across so people don't lose their configuration,
    // recent files or session.
    private static void MigrateFromOldFolder()
    {
        // A custom folder is kept apart from the user's real profile, so nothing is copied into it
        // from Scribe.
        if (IsCustomFolder) return;

        try
        {
            var old = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scribe", "settings.json");
            // The copy happens only when no BriviNix file exists yet, so an existing configuration
            // is never overwritten by the old one.
            if (File.Exists(old) && !File.Exists(FilePath))
            {
                Directory.CreateDirectory(Folder);
                File.Copy(old, FilePath);
            }
        }
        catch (IOException) { }                        // best-effort
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Cascadia Mono, falling back to Cascadia Code and then Consolas.
    /// Resolved once at startup.
    /// </summary>
    public static string PreferredFont { get; } = FirstInstalled("Cascadia Mono", "Cascadia Code", "Consolas") ?? "Consolas";

    private static string FirstInstalled(params string[] names)
    {
        try
        {
            using var installed = new InstalledFontCollection();
            var present = installed.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Returns the first name in the caller's preference order, not the system's font
            // order. The match ignores case, and the result is null when none is installed.
            return names.FirstOrDefault(present.Contains);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Brings settings saved by an older build up to date.
    /// </summary>
    private void Upgrade()
    {
        // Files already at CurrentVersion skip every step. A file with no SettingsVersion reads as
        // 0 and is upgraded.
        if (SettingsVersion >= CurrentVersion) return;

        // Consolas shipped as the default; new installs get Cascadia Mono /
        // Cascadia Code. Only migrate an untouched default — don't override
        // a font the user explicitly chose.
        if (FontName == "Consolas" && Math.Abs(FontSize - 11f) < 0.01f)
            FontName = PreferredFont;

        // Stamping the version makes the Consolas check run only once, so a user who later picks
        // Consolas 11 keeps it.
        SettingsVersion = CurrentVersion;
    }

    // ---- Editor ----
    [Category("Editor"), DisplayName("Font"),
     Description("Font used to display text.")]
    public string FontName { get; set; } = PreferredFont;

    [Category("Editor"), DisplayName("Font size"),
     Description("Font size in points.")]
    public float FontSize { get; set; } = 11f;

    [Category("Editor"), DisplayName("Font weight"),
     Description("How heavy the text looks. Semi-light suits Cascadia Mono; use Normal for fonts without lighter weights.")]
    public TextWeight FontWeight { get; set; } = TextWeight.SemiLight;

    [Category("Editor"), DisplayName("Tab width"),
     Description("Number of columns a tab occupies.")]
    public int TabWidth { get; set; } = 4;

    [Category("Editor"), DisplayName("Insert spaces for tabs"),
     Description("Pressing Tab inserts spaces instead of a tab character.")]
    public bool UseSpaces { get; set; } = true;

    [Category("Editor"), DisplayName("Word wrap"),
     Description("Wrap long lines to the window width.")]
    public bool WordWrap { get; set; }

    [Category("Editor"), DisplayName("Auto-indent"),
     Description("New lines keep the indentation of the previous line.")]
    public bool AutoIndent { get; set; } = true;

    [Category("Editor"), DisplayName("Highlight current line"),
     Description("Shade the line containing the caret.")]
    public bool HighlightCurrentLine { get; set; } = true;

    [Category("Editor"), DisplayName("Show whitespace"),
     Description("Display spaces and tabs as visible marks.")]
    public bool ShowWhitespace { get; set; }

    [Category("Editor"), DisplayName("Show line endings"),
     Description("Display CR/LF characters.")]
    public bool ShowEol { get; set; }

    [Category("Editor"), DisplayName("Show line numbers")]
    public bool ShowLineNumbers { get; set; } = true;

    [Category("Editor"), DisplayName("Right margin column"),
     Description("Draw a vertical guide line at this column. 0 = off.")]
    public int EdgeColumn { get; set; }

    [Category("Editor"), DisplayName("Show change bar"),
     Description("Mark lines changed since the file was opened (orange) and saved (green) in the margin.")]
    public bool ShowChangeHistory { get; set; } = true;

    [Category("Editor"), DisplayName("Theme")]
    public EditorTheme Theme { get; set; } = EditorTheme.System;

    // ---- Files ----
    [Category("Files"), DisplayName("Reopen files on startup"),
     Description("Restore the documents that were open when BriviNix was closed.")]
    public bool RestoreSession { get; set; } = true;

    [Category("Files"), DisplayName("Default encoding for new files"),
     Description("Encoding used for new documents. Existing files keep the encoding they were opened with."),
     TypeConverter(typeof(EncodingNameConverter))]
    public string DefaultEncoding { get; set; } = TextEncodings.Utf8.Name;

    [Category("Files"), DisplayName("Fallback encoding"),
     Description("Used when a file without a BOM is not valid UTF-8 (typically an old ANSI file)."),
     TypeConverter(typeof(EncodingNameConverter))]
    public string FallbackEncoding { get; set; } = TextEncodings.Ansi.Name;

    [Category("Files"), DisplayName("Default line ending for new files")]
    public LineEnding DefaultLineEnding { get; set; } = LineEnding.CRLF;

    [Category("Files"), DisplayName("Trim trailing whitespace on save")]
    public bool TrimOnSave { get; set; }

    [Category("Files"), DisplayName("Ensure final newline on save")]
    public bool FinalNewlineOnSave { get; set; }

    [Category("Files"), DisplayName("Reload unmodified files automatically"),
     Description("When a file changes on disk and has no unsaved edits, reload it without asking.")]
    public bool AutoReload { get; set; }

    // ---- Session (written outside the Settings dialog) ----
    // A document's display position: the caret and the first visible line. These
    // are properties rather than fields so the JSON writer picks them up. They used
    // to be fields, and fields aren't serialised, so the scroll position was never
    // saved and every restored file opened at the top instead of where you left it.
    public class SessionFile
    {
        /// <summary>
        /// A restored entry with no path in the JSON gets "" rather than null.
        /// </summary>
        public string Path { get; set; } = "";
        public int Caret { get; set; }
        public int FirstLine { get; set; }
        // The encoding the file was decoded with, so it is saved the same way
        // rather than assumed to be UTF-8.
        public string Encoding { get; set; }
    }

    /// <summary>
    /// Entries are kept in tab order. SessionActiveIndex points into this list.
    /// </summary>
    [Browsable(false)] public List<SessionFile> Session { get; set; } = new();
    [Browsable(false)] public int SessionActiveIndex { get; set; }
    [Browsable(false)] public List<string> RecentFiles { get; set; } = new();
    [Browsable(false)] public bool FindMatchCase { get; set; }
    [Browsable(false)] public bool FindWholeWord { get; set; }
    [Browsable(false)] public bool FindRegex { get; set; }
    [Browsable(false)] public List<string> FindHistory { get; set; } = new();
    [Browsable(false)] public List<string> ReplaceHistory { get; set; } = new();
    [Browsable(false)] public string FindInFilesFolder { get; set; } = "";
    [Browsable(false)] public string FindInFilesTypes { get; set; } = "*.*";
    [Browsable(false)] public bool FindInFilesSubfolders { get; set; } = true;

    // Window
    [Browsable(false)] public int[] WindowBounds { get; set; }
    [Browsable(false)] public bool WindowMaximized { get; set; }
    [Browsable(false)] public bool ShowToolbar { get; set; } = true;
    [Browsable(false)] public bool ShowDocumentSelector { get; set; } = true;
    [Browsable(false)] public bool ShowResults { get; set; } = true;

    [Category("Files"), DisplayName("Check for updates"),
     Description("Once a day, ask updates.example whether a newer version is available. Nothing else is sent.")]
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>
    /// Null means no update check has been recorded yet.
    /// </summary>
    [Browsable(false)] public DateTime? LastUpdateCheck { get; set; }
    [Browsable(false)] public int DocumentSelectorWidth { get; set; } = 220;
    [Browsable(false)] public int ResultsHeight { get; set; } = 220;
    [Browsable(false)] public int Zoom { get; set; }
    [Browsable(false)] public int SettingsVersion { get; set; }

    public static AppSettings Load()
    {
        MigrateFromOldFolder();

        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                // A file containing just JSON null gives defaults instead of a null result.
                var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
                // Upgrade runs after deserialisation. Properties absent from the file keep their
                // initializer defaults, and only the values that were read are migrated.
                loaded.Upgrade();
                return loaded;
            }
        }
        catch
        {
            // Corrupt or unreadable settings → fall back to defaults silently.
        }
        // Reached both when the file is missing and when reading or parsing failed. Fresh defaults
        // are stamped current, so Upgrade never rewrites a font chosen on them.
        return new AppSettings { SettingsVersion = CurrentVersion };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var json = JsonSerializer.Serialize(this, JsonOptions);
            // The whole file is rewritten each time. A failure here is swallowed, and the previous
            // file may or may not survive.
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Settings persistence is best-effort.
        }
    }

    public void AddRecent(string path)
    {
        // Paths differing only in case count as the same entry. Re-adding one moves it to the top,
        // and the list is capped at 15.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > 15) RecentFiles.RemoveRange(15, RecentFiles.Count - 15);
    }

    public static void AddHistory(List<string> list, string value)
    {
        // Empty or null entries are never recorded.
        if (string.IsNullOrEmpty(value)) return;
        // Unlike AddRecent, this match is case-sensitive, so "Foo" and "foo" are kept as separate
        // history entries. The list is capped at 20.
        list.Remove(value);
        list.Insert(0, value);
        if (list.Count > 20) list.RemoveRange(20, list.Count - 20);
    }

    /// <summary>
    /// This is a deep copy via a JSON round trip. Only public properties the serializer writes are
    /// copied, and Upgrade is not run on the copy.
    /// </summary>
    public AppSettings Clone()
        => JsonSerializer.Deserialize<AppSettings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;
}

/// <summary>
/// Offers the encodings supported by this build in the settings grid's
/// dropdown.
/// </summary>
public class EncodingNameConverter : StringConverter
{
    public override bool GetStandardValuesSupported(ITypeDescriptorContext context) => true;

    /// <summary>
    /// Exclusive means the grid accepts only the listed encoding names, not free text.
    /// </summary>
    public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) => true;

    /// <summary>
    /// Values are taken from TextEncodings.All each time the dropdown opens.
    /// </summary>
    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        => new(TextEncodings.All.Select(e => e.Name).ToArray());
}
