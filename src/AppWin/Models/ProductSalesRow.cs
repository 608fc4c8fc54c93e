/*
 * One product of the items report.
 */
namespace AppWin.Models;

public class ProductSalesRow
{
    /// <summary>
    /// Name and Category start as empty strings rather than null, so bound text shows blank until
    /// it is set.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal Revenue { get; set; }
    public decimal AveragePrice { get; set; }
    public decimal SharePercent { get; set; }
}
