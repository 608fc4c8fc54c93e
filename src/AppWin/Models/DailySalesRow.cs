/*
 * One day of the daily sales report.
 */
namespace AppWin.Models;

public class DailySalesRow
{
    public DateTime Date { get; set; }
    public decimal Revenue { get; set; }
    public int Orders { get; set; }
    public decimal AverageOrder { get; set; }
}
