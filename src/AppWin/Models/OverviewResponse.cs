/*
 * Paid revenue of a range with its chart.
 */
namespace AppWin.Models;

public class OverviewResponse
{
    public OverviewSummary? summary { get; set; }
    public OverviewChart? chart { get; set; }
}
