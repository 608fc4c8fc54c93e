/*
 * Chart of a range: one label per bar with its revenue and order count.
 */
namespace AppWin.Models;

public class OverviewChart
{
    public List<string>? labels { get; set; }
    public List<decimal>? revenue { get; set; }
    public List<int>? orders { get; set; }
}
