namespace BriviNix;

/// <summary>
/// How Find-in-Files should search. Separate from the find-in-document options
/// because a folder search has its own scope, file filter and walk behaviour.
/// </summary>
public sealed class FindInFilesOptions
{
    public string Text = "";
    public bool MatchCase;
    public bool WholeWord;
    public bool Regex;
    public string Folder = "";
    /// <summary>
    /// "*.*" matches the default of AppSettings.FindInFilesTypes.
    /// </summary>
    public string Patterns = "*.*";
    public bool Subfolders = true;
    public bool SkipBuildFolders = true;
}
