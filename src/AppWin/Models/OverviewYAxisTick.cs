/*
 * One label of the overview chart's revenue axis, at a distance from the top.
 */
namespace AppWin.Models;

public class OverviewYAxisTick
{
    public string Label { get; set; } = string.Empty;
    public double Position { get; set; }
}
