/*
 * One month of the monthly sales report.
 */
namespace AppWin.Models;

public class MonthlySalesRow
{
    public DateTime Month { get; set; }
    public decimal Revenue { get; set; }
    public int Orders { get; set; }
}
