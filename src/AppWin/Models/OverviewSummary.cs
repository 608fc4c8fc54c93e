/*
 * Paid revenue and paid order count of a range.
 */
namespace AppWin.Models;

public class OverviewSummary
{
    public decimal revenue { get; set; }
    public int orderCount { get; set; }
}
