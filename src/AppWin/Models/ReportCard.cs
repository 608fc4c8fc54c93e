/*
 * A report the reports screen offers.
 */
using MaterialDesignThemes.Wpf;

namespace AppWin.Models;

public class ReportCard
{
    /// <summary>
    /// A change to SelectedReportKey runs LoadReportsCommand through its hook, so the chosen key
    /// decides which report loads.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    /// <summary>
    /// Left at default(PackIconKind) unless it is set.
    /// </summary>
    public PackIconKind Icon { get; set; }
    public string Accent { get; set; } = string.Empty;
    public string AccentLight { get; set; } = string.Empty;
}
