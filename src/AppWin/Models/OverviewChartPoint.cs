/*
 * One bar of the overview chart.
 */
namespace AppWin.Models;

public class OverviewChartPoint
{
    public string Label { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public int Orders { get; set; }
    public double BarHeight { get; set; }
}
