/*
 * One page of the orders list with the total and the status counts.
 */
namespace AppWin.Models;

public class OrderResponse
{
    public List<Order>? data { get; set; }
    public int total { get; set; }
    public OrderSummary? summary { get; set; }
}
