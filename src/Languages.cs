namespace BriviNix;

/// <summary>
/// The kinds of token a Palette colours. Each Language maps its lexer's style numbers onto these,
/// so a theme needs one colour per kind rather than one per lexer style.
/// </summary>
public enum Tok
{
    Default,
    Comment,
    String,
    Number,
    Keyword,
    Type,
    Preprocessor,
    Operator,
    Tag,
    Attribute,
    Heading,
    Emphasis,
    Code,
    Error,
    Added,
    Deleted,
    Link,
    Variable,
}

/// <summary>
/// Every language the editor highlights, and the choice of one for a file.
/// </summary>
/// <remarks>
/// Style numbers are Lexilla's (LexicalStyles.iface); a number the lexer does not use is simply
/// never drawn. Extensions are stored with their leading dot, as Path.GetExtension returns them.
/// Line comments are stored without a trailing space: Toggle Comment adds one space after the
/// marker when commenting and takes it away again when uncommenting.
/// </remarks>
public static class Languages
{
    // The style maps come first: static fields are initialised in the order they are written, and
    // the languages below read them. A style left out of a map (default text, identifiers) keeps
    // the default colour, which StyleClearAll gives every style.

    // Lexer "cpp" (SCE_C_*), shared by every C-family language.
    private static readonly Dictionary<int, Tok> CppStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Comment,      // COMMENTLINE
        [3] = Tok.Comment,      // COMMENTDOC
        [4] = Tok.Number,       // NUMBER
        [5] = Tok.Keyword,      // WORD (keyword set 0)
        [6] = Tok.String,       // STRING
        [7] = Tok.String,       // CHARACTER
        [8] = Tok.Number,       // UUID
        [9] = Tok.Preprocessor, // PREPROCESSOR
        [10] = Tok.Operator,    // OPERATOR
        [12] = Tok.Error,       // STRINGEOL
        [13] = Tok.String,      // VERBATIM (C# @"...")
        [14] = Tok.String,      // REGEX (JavaScript)
        [15] = Tok.Comment,     // COMMENTLINEDOC
        [16] = Tok.Type,        // WORD2 (keyword set 1)
        [17] = Tok.Comment,     // COMMENTDOCKEYWORD
        [18] = Tok.Comment,     // COMMENTDOCKEYWORDERROR
        [19] = Tok.Type,        // GLOBALCLASS
        [20] = Tok.String,      // STRINGRAW (backquoted and raw strings)
        [23] = Tok.Comment,     // PREPROCESSORCOMMENT
        [24] = Tok.Comment,     // PREPROCESSORCOMMENTDOC
        [25] = Tok.Number,      // USERLITERAL
        [27] = Tok.String,      // ESCAPESEQUENCE
    };

    // Lexers "hypertext" and "xml" (SCE_H_* and, for scripts inside HTML, SCE_HJ_*).
    private static readonly Dictionary<int, Tok> MarkupStyles = new()
    {
        [1] = Tok.Tag,          // TAG
        // Unknown tags and attributes are coloured like known ones, so the short keyword list
        // does not make ordinary markup look wrong.
        [2] = Tok.Tag,          // TAGUNKNOWN
        [3] = Tok.Attribute,    // ATTRIBUTE
        [4] = Tok.Attribute,    // ATTRIBUTEUNKNOWN
        [5] = Tok.Number,       // NUMBER
        [6] = Tok.String,       // DOUBLESTRING
        [7] = Tok.String,       // SINGLESTRING
        [8] = Tok.Operator,     // OTHER (= and / inside a tag)
        [9] = Tok.Comment,      // COMMENT
        [10] = Tok.Variable,    // ENTITY
        [11] = Tok.Tag,         // TAGEND
        [12] = Tok.Preprocessor,// XMLSTART
        [13] = Tok.Preprocessor,// XMLEND
        [14] = Tok.Tag,         // SCRIPT
        [17] = Tok.String,      // CDATA
        [18] = Tok.Preprocessor,// QUESTION
        [19] = Tok.String,      // VALUE (unquoted)
        [21] = Tok.Preprocessor,// SGML_DEFAULT (<!DOCTYPE ...>)
        [22] = Tok.Preprocessor,// SGML_COMMAND
        [23] = Tok.Preprocessor,// SGML_1ST_PARAM
        [24] = Tok.String,      // SGML_DOUBLESTRING
        [25] = Tok.String,      // SGML_SIMPLESTRING
        [26] = Tok.Error,       // SGML_ERROR
        [29] = Tok.Comment,     // SGML_COMMENT
        [42] = Tok.Comment,     // HJ_COMMENT
        [43] = Tok.Comment,     // HJ_COMMENTLINE
        [44] = Tok.Comment,     // HJ_COMMENTDOC
        [45] = Tok.Number,      // HJ_NUMBER
        [47] = Tok.Keyword,     // HJ_KEYWORD (keyword set 1)
        [48] = Tok.String,      // HJ_DOUBLESTRING
        [49] = Tok.String,      // HJ_SINGLESTRING
        [50] = Tok.Operator,    // HJ_SYMBOLS
        [51] = Tok.Error,       // HJ_STRINGEOL
        [52] = Tok.String,      // HJ_REGEX
        [53] = Tok.String,      // HJ_TEMPLATELITERAL
    };

    // Lexer "python" (SCE_P_*).
    private static readonly Dictionary<int, Tok> PythonStyles = new()
    {
        [1] = Tok.Comment,      // COMMENTLINE
        [2] = Tok.Number,       // NUMBER
        [3] = Tok.String,       // STRING
        [4] = Tok.String,       // CHARACTER
        [5] = Tok.Keyword,      // WORD (keyword set 0)
        [6] = Tok.String,       // TRIPLE
        [7] = Tok.String,       // TRIPLEDOUBLE
        [8] = Tok.Type,         // CLASSNAME
        [10] = Tok.Operator,    // OPERATOR
        [12] = Tok.Comment,     // COMMENTBLOCK
        [13] = Tok.Error,       // STRINGEOL
        [14] = Tok.Type,        // WORD2 (keyword set 1)
        [15] = Tok.Preprocessor,// DECORATOR
        [16] = Tok.String,      // FSTRING
        [17] = Tok.String,      // FCHARACTER
        [18] = Tok.String,      // FTRIPLE
        [19] = Tok.String,      // FTRIPLEDOUBLE
    };

    // Lexer "rust" (SCE_RUST_*).
    private static readonly Dictionary<int, Tok> RustStyles = new()
    {
        [1] = Tok.Comment,      // COMMENTBLOCK
        [2] = Tok.Comment,      // COMMENTLINE
        [3] = Tok.Comment,      // COMMENTBLOCKDOC
        [4] = Tok.Comment,      // COMMENTLINEDOC
        [5] = Tok.Number,       // NUMBER
        [6] = Tok.Keyword,      // WORD (keyword set 0)
        [7] = Tok.Type,         // WORD2 (keyword set 1)
        [13] = Tok.String,      // STRING
        [14] = Tok.String,      // STRINGR
        [15] = Tok.String,      // CHARACTER
        [16] = Tok.Operator,    // OPERATOR
        [18] = Tok.Variable,    // LIFETIME
        [19] = Tok.Preprocessor,// MACRO
        [20] = Tok.Error,       // LEXERROR
        [21] = Tok.String,      // BYTESTRING
        [22] = Tok.String,      // BYTESTRINGR
        [23] = Tok.String,      // BYTECHARACTER
    };

    // Lexer "vb" (SCE_B_*).
    private static readonly Dictionary<int, Tok> VbStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Number,       // NUMBER
        [3] = Tok.Keyword,      // KEYWORD (keyword set 0)
        [4] = Tok.String,       // STRING
        [5] = Tok.Preprocessor, // PREPROCESSOR
        [6] = Tok.Operator,     // OPERATOR
        [8] = Tok.Number,       // DATE
        [9] = Tok.Error,        // STRINGEOL
        [10] = Tok.Type,        // KEYWORD2 (keyword set 1)
        [13] = Tok.Number,      // CONSTANT
        [16] = Tok.Error,       // ERROR
        [17] = Tok.Number,      // HEXNUMBER
        [18] = Tok.Number,      // BINNUMBER
        [19] = Tok.Comment,     // COMMENTBLOCK
        [20] = Tok.Comment,     // DOCLINE
        [21] = Tok.Comment,     // DOCBLOCK
        [22] = Tok.Comment,     // DOCKEYWORD
    };

    // Lexer "powershell" (SCE_POWERSHELL_*).
    private static readonly Dictionary<int, Tok> PowerShellStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.String,       // STRING
        [3] = Tok.String,       // CHARACTER
        [4] = Tok.Number,       // NUMBER
        [5] = Tok.Variable,     // VARIABLE
        [6] = Tok.Operator,     // OPERATOR
        [8] = Tok.Keyword,      // KEYWORD (keyword set 0)
        [9] = Tok.Type,         // CMDLET (keyword set 1)
        [10] = Tok.Type,        // ALIAS
        [11] = Tok.Type,        // FUNCTION
        [13] = Tok.Comment,     // COMMENTSTREAM (<# ... #>)
        [14] = Tok.String,      // HERE_STRING
        [15] = Tok.String,      // HERE_CHARACTER
        [16] = Tok.Comment,     // COMMENTDOCKEYWORD
    };

    // Lexer "batch" (SCE_BAT_*).
    private static readonly Dictionary<int, Tok> BatchStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Keyword,      // WORD (keyword set 0, internal commands)
        [3] = Tok.Preprocessor, // LABEL
        [4] = Tok.Operator,     // HIDE (@)
        [5] = Tok.Type,         // COMMAND (keyword set 1, external commands)
        [6] = Tok.Variable,     // IDENTIFIER (%VAR%)
        [7] = Tok.Operator,     // OPERATOR
        [8] = Tok.Comment,      // AFTER_LABEL
    };

    // Lexer "bash" (SCE_SH_*).
    private static readonly Dictionary<int, Tok> BashStyles = new()
    {
        [1] = Tok.Error,        // ERROR
        [2] = Tok.Comment,      // COMMENTLINE
        [3] = Tok.Number,       // NUMBER
        [4] = Tok.Keyword,      // WORD (keyword set 0)
        [5] = Tok.String,       // STRING
        [6] = Tok.String,       // CHARACTER
        [7] = Tok.Operator,     // OPERATOR
        [9] = Tok.Variable,     // SCALAR ($var)
        [10] = Tok.Variable,    // PARAM (${var})
        [11] = Tok.String,      // BACKTICKS
        [12] = Tok.String,      // HERE_DELIM
        [13] = Tok.String,      // HERE_Q
    };

    // Lexer "sql" (SCE_SQL_*).
    private static readonly Dictionary<int, Tok> SqlStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Comment,      // COMMENTLINE
        [3] = Tok.Comment,      // COMMENTDOC
        [4] = Tok.Number,       // NUMBER
        [5] = Tok.Keyword,      // WORD (keyword set 0)
        [6] = Tok.String,       // STRING
        [7] = Tok.String,       // CHARACTER
        [10] = Tok.Operator,    // OPERATOR
        [15] = Tok.Comment,     // COMMENTLINEDOC
        [16] = Tok.Type,        // WORD2 (keyword set 1)
        [17] = Tok.Comment,     // COMMENTDOCKEYWORD
        [18] = Tok.Comment,     // COMMENTDOCKEYWORDERROR
        [24] = Tok.String,      // QOPERATOR (q'...')
    };

    // Lexer "css" (SCE_CSS_*).
    private static readonly Dictionary<int, Tok> CssStyles = new()
    {
        [1] = Tok.Tag,          // TAG
        [2] = Tok.Tag,          // CLASS
        [3] = Tok.Keyword,      // PSEUDOCLASS
        [4] = Tok.Keyword,      // UNKNOWN_PSEUDOCLASS
        [5] = Tok.Operator,     // OPERATOR
        [6] = Tok.Attribute,    // IDENTIFIER (property, keyword set 0)
        // Properties missing from the short keyword list look the same as listed ones.
        [7] = Tok.Attribute,    // UNKNOWN_IDENTIFIER
        [8] = Tok.String,       // VALUE
        [9] = Tok.Comment,      // COMMENT
        [10] = Tok.Tag,         // ID
        [11] = Tok.Keyword,     // IMPORTANT
        [12] = Tok.Preprocessor,// DIRECTIVE (@media, @import)
        [13] = Tok.String,      // DOUBLESTRING
        [14] = Tok.String,      // SINGLESTRING
        [15] = Tok.Attribute,   // IDENTIFIER2
        [16] = Tok.Attribute,   // ATTRIBUTE ([type=...])
        [17] = Tok.Attribute,   // IDENTIFIER3
        [18] = Tok.Keyword,     // PSEUDOELEMENT
        [22] = Tok.Preprocessor,// GROUP_RULE
        [23] = Tok.Variable,    // VARIABLE
    };

    // Lexer "json" (SCE_JSON_*).
    private static readonly Dictionary<int, Tok> JsonStyles = new()
    {
        [1] = Tok.Number,       // NUMBER
        [2] = Tok.String,       // STRING
        [3] = Tok.Error,        // STRINGEOL
        [4] = Tok.Attribute,    // PROPERTYNAME
        [5] = Tok.String,       // ESCAPESEQUENCE
        [6] = Tok.Comment,      // LINECOMMENT
        [7] = Tok.Comment,      // BLOCKCOMMENT
        [8] = Tok.Operator,     // OPERATOR
        [9] = Tok.Link,         // URI
        [10] = Tok.Link,        // COMPACTIRI
        [11] = Tok.Keyword,     // KEYWORD (keyword set 0)
        [12] = Tok.Keyword,     // LDKEYWORD
        [13] = Tok.Error,       // ERROR
    };

    // Lexer "props" (SCE_PROPS_*).
    private static readonly Dictionary<int, Tok> PropsStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Tag,          // SECTION
        [3] = Tok.Operator,     // ASSIGNMENT
        [4] = Tok.Preprocessor, // DEFVAL
        [5] = Tok.Attribute,    // KEY
    };

    // Lexer "yaml" (SCE_YAML_*).
    private static readonly Dictionary<int, Tok> YamlStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Attribute,    // IDENTIFIER (key)
        [3] = Tok.Keyword,      // KEYWORD (keyword set 0)
        [4] = Tok.Number,       // NUMBER
        [5] = Tok.Variable,     // REFERENCE (&anchor, *alias)
        [6] = Tok.Preprocessor, // DOCUMENT (---)
        [7] = Tok.String,       // TEXT (block scalar)
        [8] = Tok.Error,        // ERROR
        [9] = Tok.Operator,     // OPERATOR
    };

    // Lexer "toml" (SCE_TOML_*).
    private static readonly Dictionary<int, Tok> TomlStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [3] = Tok.Keyword,      // KEYWORD (keyword set 0)
        [4] = Tok.Number,       // NUMBER
        [5] = Tok.Tag,          // TABLE
        [6] = Tok.Attribute,    // KEY
        [7] = Tok.Error,        // ERROR
        [8] = Tok.Operator,     // OPERATOR
        [9] = Tok.String,       // STRING_SQ
        [10] = Tok.String,      // STRING_DQ
        [11] = Tok.String,      // TRIPLE_STRING_SQ
        [12] = Tok.String,      // TRIPLE_STRING_DQ
        [13] = Tok.String,      // ESCAPECHAR
        [14] = Tok.Number,      // DATETIME
    };

    // Lexer "markdown" (SCE_MARKDOWN_*).
    private static readonly Dictionary<int, Tok> MarkdownStyles = new()
    {
        [2] = Tok.Emphasis,     // STRONG1 (**bold**)
        [3] = Tok.Emphasis,     // STRONG2 (__bold__)
        // EditorTab draws Tok.Comment in italics for Markdown, so *emphasis* shows as italic.
        [4] = Tok.Comment,      // EM1
        [5] = Tok.Comment,      // EM2
        [6] = Tok.Heading,      // HEADER1
        [7] = Tok.Heading,      // HEADER2
        [8] = Tok.Heading,      // HEADER3
        [9] = Tok.Heading,      // HEADER4
        [10] = Tok.Heading,     // HEADER5
        [11] = Tok.Heading,     // HEADER6
        [12] = Tok.Code,        // PRECHAR
        [13] = Tok.Keyword,     // ULIST_ITEM
        [14] = Tok.Keyword,     // OLIST_ITEM
        [15] = Tok.Comment,     // BLOCKQUOTE
        [16] = Tok.Deleted,     // STRIKEOUT
        [17] = Tok.Operator,    // HRULE
        [18] = Tok.Link,        // LINK
        [19] = Tok.Code,        // CODE
        [20] = Tok.Code,        // CODE2
        [21] = Tok.Code,        // CODEBK
    };

    // Lexer "makefile" (SCE_MAKE_*).
    private static readonly Dictionary<int, Tok> MakefileStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Preprocessor, // PREPROCESSOR
        [3] = Tok.Variable,     // IDENTIFIER ($(VAR))
        [4] = Tok.Operator,     // OPERATOR
        [5] = Tok.Keyword,      // TARGET
        [9] = Tok.Error,        // IDEOL
    };

    // Lexer "diff" (SCE_DIFF_*).
    private static readonly Dictionary<int, Tok> DiffStyles = new()
    {
        [1] = Tok.Comment,      // COMMENT
        [2] = Tok.Keyword,      // COMMAND (diff --git ...)
        [3] = Tok.Heading,      // HEADER (--- / +++)
        [4] = Tok.Preprocessor, // POSITION (@@ ... @@)
        [5] = Tok.Deleted,      // DELETED
        [6] = Tok.Added,        // ADDED
        [7] = Tok.Type,         // CHANGED
        [8] = Tok.Added,        // PATCH_ADD
        [9] = Tok.Deleted,      // PATCH_DELETE
        [10] = Tok.Deleted,     // REMOVED_PATCH_ADD
        [11] = Tok.Deleted,     // REMOVED_PATCH_DELETE
    };

    // JavaScript's keywords serve JavaScript, TypeScript (with more) and scripts inside HTML.
    private const string JsKeywords =
        "async await break case catch class const continue debugger default delete do else export extends " +
        "false finally for function if import in instanceof let new null of return static super switch " +
        "this throw true try typeof undefined var void while with yield";

    // The "cpp" lexer only styles `backquoted` text as a string when asked; Go, JavaScript and
    // TypeScript use it for raw strings and template literals.
    private const string BackquotedStrings = "lexer.cpp.backquoted.strings";

    /// <summary>No highlighting; the language of new documents and of unknown files.</summary>
    public static readonly Language PlainText = new()
    {
        Name = "Plain Text",
        Lexer = "null",
        Extensions = [".txt", ".log"],
        Folding = false,
    };

    private static readonly Language C = new()
    {
        Name = "C/C++",
        Lexer = "cpp",
        Extensions = [".c", ".h", ".cpp", ".cc", ".cxx", ".hpp", ".hh", ".hxx", ".inl"],
        Keywords =
        {
            [0] = "break case catch class const constexpr continue default delete do else enum explicit " +
                  "extern false for friend goto if inline namespace new noexcept nullptr operator private " +
                  "protected public return sizeof static static_cast struct switch template this throw true " +
                  "try typedef typename union using virtual volatile while",
            [1] = "auto bool char double float int long short signed size_t unsigned void wchar_t",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
    };

    private static readonly Language CSharp = new()
    {
        Name = "C#",
        Lexer = "cpp",
        Extensions = [".cs", ".csx"],
        Keywords =
        {
            [0] = "abstract as async await base break case catch class const continue default delegate do " +
                  "else enum event false finally for foreach get if in interface internal is lock namespace " +
                  "new null out override params private protected public readonly record ref return sealed " +
                  "set static struct switch this throw true try typeof using var virtual where while yield",
            [1] = "bool byte char decimal double dynamic float int long nint nuint object sbyte short " +
                  "string uint ulong ushort void",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
    };

    private static readonly Language Java = new()
    {
        Name = "Java",
        Lexer = "cpp",
        Extensions = [".java"],
        Keywords =
        {
            [0] = "abstract assert break case catch class continue default do else enum extends false final " +
                  "finally for if implements import instanceof interface native new null package private " +
                  "protected public record return static super switch synchronized this throw throws " +
                  "transient true try var volatile while yield",
            [1] = "boolean byte char double float int long short void Object String",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
    };

    private static readonly Language JavaScript = new()
    {
        Name = "JavaScript",
        Lexer = "cpp",
        Extensions = [".js", ".mjs", ".cjs", ".jsx"],
        Keywords =
        {
            [0] = JsKeywords,
            [1] = "Array Boolean Date Error JSON Map Math Number Object Promise RegExp Set String Symbol",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
        Properties = { [BackquotedStrings] = "1" },
    };

    private static readonly Language TypeScript = new()
    {
        Name = "TypeScript",
        Lexer = "cpp",
        Extensions = [".ts", ".tsx", ".mts", ".cts"],
        Keywords =
        {
            [0] = JsKeywords + " abstract as declare enum implements interface keyof namespace private " +
                  "protected public readonly type",
            [1] = "any bigint boolean never number object string symbol unknown void " +
                  "Array Date Error Map Promise Record Set",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
        Properties = { [BackquotedStrings] = "1" },
    };

    private static readonly Language Python = new()
    {
        Name = "Python",
        Lexer = "python",
        Extensions = [".py", ".pyw", ".pyi"],
        Keywords =
        {
            [0] = "False None True and as assert async await break case class continue def del elif else " +
                  "except finally for from global if import in is lambda match nonlocal not or pass raise " +
                  "return try while with yield",
            [1] = "bool bytes dict float int list object self set str tuple",
        },
        Styles = PythonStyles,
        LineComment = "#",
    };

    private static readonly Language Go = new()
    {
        Name = "Go",
        Lexer = "cpp",
        Extensions = [".go"],
        Keywords =
        {
            [0] = "break case chan const continue default defer else fallthrough false for func go goto if " +
                  "import interface iota map nil package range return select struct switch true type var",
            [1] = "any bool byte complex128 complex64 error float32 float64 int int16 int32 int64 int8 rune " +
                  "string uint uint16 uint32 uint64 uint8 uintptr",
        },
        Styles = CppStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
        Properties = { [BackquotedStrings] = "1" },
    };

    private static readonly Language Rust = new()
    {
        Name = "Rust",
        Lexer = "rust",
        Extensions = [".rs"],
        Keywords =
        {
            [0] = "as async await break const continue crate dyn else enum extern false fn for if impl in " +
                  "let loop match mod move mut pub ref return self Self static struct super trait true type " +
                  "unsafe use where while",
            [1] = "bool char f32 f64 i8 i16 i32 i64 i128 isize str u8 u16 u32 u64 u128 usize " +
                  "Box Option Result String Vec",
        },
        Styles = RustStyles,
        LineComment = "//",
        BlockComment = ("/*", "*/"),
    };

    // The VB, PowerShell, Batch and SQL lexers lower-case a word before looking it up, so their
    // keyword lists are written in lower case.
    private static readonly Language VisualBasic = new()
    {
        Name = "Visual Basic",
        Lexer = "vb",
        Extensions = [".vb", ".vbs", ".bas"],
        Keywords =
        {
            [0] = "and andalso as byref byval case catch class const dim do each else elseif end enum exit " +
                  "false finally for function get if imports in inherits is loop me module namespace new next " +
                  "not nothing or orelse private property public return select set shared sub then to true " +
                  "try while with",
            [1] = "boolean byte char date decimal double integer long object short single string",
        },
        Styles = VbStyles,
        LineComment = "'",
    };

    private static readonly Language PowerShell = new()
    {
        Name = "PowerShell",
        Lexer = "powershell",
        Extensions = [".ps1", ".psm1", ".psd1"],
        Keywords =
        {
            [0] = "begin break catch class continue do dynamicparam else elseif end enum exit filter finally " +
                  "for foreach function if in param process return switch throw trap try until using while",
            [1] = "foreach-object get-childitem get-content get-item get-process import-module invoke-command " +
                  "new-item new-object remove-item select-object set-content set-location sort-object " +
                  "start-process where-object write-error write-host write-output",
        },
        Styles = PowerShellStyles,
        LineComment = "#",
        BlockComment = ("<#", "#>"),
    };

    private static readonly Language Batch = new()
    {
        Name = "Batch",
        Lexer = "batch",
        Extensions = [".bat", ".cmd"],
        Keywords =
        {
            [0] = "call cd chdir cls copy del dir echo else endlocal errorlevel exist exit for goto if in md " +
                  "mkdir move not pause popd pushd rd ren rename rmdir set setlocal shift start title type",
            [1] = "attrib choice find findstr more robocopy sort where xcopy",
        },
        Styles = BatchStyles,
        // Toggle Comment matches the marker ignoring case, so "rem" lines written in lower case are
        // uncommented too.
        LineComment = "REM",
        // The batch lexer has no folding.
        Folding = false,
    };

    private static readonly Language Shell = new()
    {
        Name = "Shell",
        Lexer = "bash",
        Extensions = [".sh", ".bash", ".zsh", ".ksh"],
        Keywords =
        {
            [0] = "break case cd continue declare do done echo elif else esac eval exec exit export fi for " +
                  "function if in local printf read readonly return select set shift source then trap " +
                  "unset until while",
        },
        Styles = BashStyles,
        LineComment = "#",
    };

    private static readonly Language Sql = new()
    {
        Name = "SQL",
        Lexer = "sql",
        Extensions = [".sql"],
        Keywords =
        {
            [0] = "all alter and as asc between by case create delete desc distinct drop else end exists from " +
                  "group having in index inner insert into is join key left like not null on or order outer " +
                  "primary right select set table then union update values view when where with",
            [1] = "bigint binary bit boolean char date datetime decimal float int integer nchar numeric " +
                  "nvarchar real smallint text time timestamp tinyint varchar",
        },
        Styles = SqlStyles,
        LineComment = "--",
        BlockComment = ("/*", "*/"),
    };

    // The hypertext and xml lexers fold only when fold.html is set as well as fold.
    private static readonly Language Html = new()
    {
        Name = "HTML",
        Lexer = "hypertext",
        Extensions = [".html", ".htm", ".xhtml"],
        Keywords =
        {
            [0] = "a body br button div em footer form h1 h2 h3 h4 h5 h6 head header hr html img input " +
                  "label li link meta nav ol option p pre script section select span strong style table " +
                  "td textarea th title tr ul " +
                  "alt class content href id lang name rel src type value",
            [1] = JsKeywords,
        },
        Styles = MarkupStyles,
        BlockComment = ("<!--", "-->"),
        Properties = { ["fold.html"] = "1" },
    };

    private static readonly Language Css = new()
    {
        Name = "CSS",
        Lexer = "css",
        Extensions = [".css"],
        Keywords =
        {
            [0] = "background background-color border border-radius bottom color cursor display flex font " +
                  "font-family font-size font-weight height left line-height margin opacity overflow " +
                  "padding position right text-align top width z-index",
        },
        Styles = CssStyles,
        BlockComment = ("/*", "*/"),
    };

    private static readonly Language Xml = new()
    {
        Name = "XML",
        Lexer = "xml",
        Extensions =
        [
            ".xml", ".svg", ".config", ".csproj", ".vbproj", ".props", ".targets", ".xaml", ".resx",
            ".nuspec", ".xsd", ".xsl", ".xslt",
        ],
        Styles = MarkupStyles,
        BlockComment = ("<!--", "-->"),
        Properties = { ["fold.html"] = "1" },
    };

    private static readonly Language Json = new()
    {
        Name = "JSON",
        Lexer = "json",
        Extensions = [".json"],
        Keywords = { [0] = "false null true" },
        Styles = JsonStyles,
    };

    private static readonly Language Ini = new()
    {
        Name = "INI",
        Lexer = "props",
        Extensions = [".ini", ".cfg", ".conf", ".properties"],
        Styles = PropsStyles,
        // "#" rather than ";": .properties files only accept "#", and the props lexer reads either.
        LineComment = "#",
    };

    private static readonly Language Yaml = new()
    {
        Name = "YAML",
        Lexer = "yaml",
        Extensions = [".yml", ".yaml"],
        Keywords = { [0] = "false no null off on true yes" },
        Styles = YamlStyles,
        LineComment = "#",
    };

    private static readonly Language Toml = new()
    {
        Name = "TOML",
        Lexer = "toml",
        Extensions = [".toml"],
        Keywords = { [0] = "false inf nan true" },
        Styles = TomlStyles,
        LineComment = "#",
    };

    private static readonly Language Markdown = new()
    {
        Name = "Markdown",
        Lexer = "markdown",
        Extensions = [".md", ".markdown"],
        Styles = MarkdownStyles,
        // Markdown has no comment of its own; an HTML comment is hidden when it is rendered.
        BlockComment = ("<!--", "-->"),
        // The markdown lexer has no folding.
        Folding = false,
    };

    private static readonly Language Makefile = new()
    {
        Name = "Makefile",
        Lexer = "makefile",
        FileNames = ["Makefile", "GNUmakefile"],
        Extensions = [".mk", ".mak"],
        Styles = MakefileStyles,
        LineComment = "#",
        // The makefile lexer has no folding.
        Folding = false,
    };

    private static readonly Language Diff = new()
    {
        Name = "Diff",
        Lexer = "diff",
        Extensions = [".diff", ".patch"],
        Styles = DiffStyles,
    };

    /// <summary>Every language, in menu order; Plain Text first.</summary>
    public static readonly IReadOnlyList<Language> All =
    [
        PlainText, C, CSharp, Java, JavaScript, TypeScript, Python, Go, Rust, VisualBasic, PowerShell,
        Batch, Shell, Sql, Html, Css, Xml, Json, Ini, Yaml, Toml, Markdown, Makefile, Diff,
    ];

    /// <summary>
    /// The language for a file: an exact file name first (Makefile), then the extension, both
    /// ignoring case; Plain Text when neither is known.
    /// </summary>
    public static Language ForFile(string path)
    {
        string name = Path.GetFileName(path);
        foreach (var lang in All)
            foreach (var fileName in lang.FileNames)
                if (string.Equals(fileName, name, StringComparison.OrdinalIgnoreCase)) return lang;

        string ext = Path.GetExtension(path);
        if (ext.Length == 0) return PlainText;
        foreach (var lang in All)
            foreach (var e in lang.Extensions)
                if (string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)) return lang;
        return PlainText;
    }
}
