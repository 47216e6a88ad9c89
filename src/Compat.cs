// Fills what .NET Framework 4.8 lacks and Polyfill does not supply, with only what the code calls.
using System.Globalization;

namespace System
{
    /// <summary>A calendar date without a time, as .NET 6 has it.</summary>
    public readonly record struct DateOnly(int Year, int Month, int Day) : IComparable<DateOnly>
    {
        /// <summary>
        /// The three numbers are stored unchecked; any member that goes through Date throws if they
        /// do not form a real calendar date.
        /// </summary>
        private DateTime Date => new(Year, Month, Day);

        public static DateOnly FromDateTime(DateTime d) => new(d.Year, d.Month, d.Day);
        /// <summary>
        /// Going through DateTime handles month and year rollover, so day 31 of a 31-day month plus
        /// one day becomes day 1 of the next month.
        /// </summary>
        public DateOnly AddDays(int days) => FromDateTime(Date.AddDays(days));
        /// <summary>
        /// Whole days since the start of year 1; Date is always midnight, so the division is exact
        /// and subtracting two DayNumbers gives the days between them.
        /// </summary>
        public int DayNumber => (int)(Date.Ticks / TimeSpan.TicksPerDay);

        public static bool TryParse(string? s, IFormatProvider? provider, out DateOnly result)
        {
            // A string with any time other than midnight is rejected, so "10:30" on a date fails
            // while an explicit 00:00 passes.
            bool ok = DateTime.TryParse(s, provider, DateTimeStyles.None, out var d) && d.TimeOfDay == TimeSpan.Zero;
            result = ok ? FromDateTime(d) : default;
            return ok;
        }

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            // Unlike TryParse, a time the format allows is accepted and then dropped.
            bool ok = DateTime.TryParseExact(s, format, provider, style, out var d);
            result = ok ? FromDateTime(d) : default;
            return ok;
        }

        public int CompareTo(DateOnly other) => Date.CompareTo(other.Date);
        public static bool operator <(DateOnly a, DateOnly b) => a.CompareTo(b) < 0;
        public static bool operator >(DateOnly a, DateOnly b) => a.CompareTo(b) > 0;
        public static bool operator <=(DateOnly a, DateOnly b) => a.CompareTo(b) <= 0;
        public static bool operator >=(DateOnly a, DateOnly b) => a.CompareTo(b) >= 0;
        public string ToString(string format, IFormatProvider? provider) => Date.ToString(format, provider);
        public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);
    }
}

namespace BriviNix
{
    /// <summary>What the .NET 8 Windows Forms generator emits for the start.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // This must run before the first window is created, or Windows Forms throws.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>Properties net48 cannot show; they keep the value and do nothing else.</summary>
    internal static class FormsCompat
    {
        /// <summary>
        /// The tables key on the control's reference without keeping it alive, so a stored value
        /// goes away with its control.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> Placeholders = new();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object> DescriptionTitles = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var s) ? s : "";
                // Remove comes first because Add throws when the key is already present.
                set { Placeholders.Remove(box); Placeholders.Add(box, value); }
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            public bool UseDescriptionForTitle
            {
                // The bool is boxed because the table's values must be reference types; a dialog
                // never set reads false.
                get => DescriptionTitles.TryGetValue(dialog, out var v) && (bool)v;
                set { DescriptionTitles.Remove(dialog); DescriptionTitles.Add(dialog, value); }
            }
        }
    }
}
