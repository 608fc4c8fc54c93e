/*
 * Status counts of every order that matches the orders list filter.
 */
namespace AppWin.Models;

public class OrderSummary
{
    public int orderCount { get; set; }
    public int activeCount { get; set; }
    public int paidCount { get; set; }
    public int canceledCount { get; set; }
}
