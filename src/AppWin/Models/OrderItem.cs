/*
 * One line of an order. A gift line has a line_total of 0.
 */
namespace AppWin.Models;

public class OrderItem
{
    public int product_id { get; set; }
    public string? product_name { get; set; }
    public string? category_name { get; set; }
    public decimal unit_price { get; set; }
    public int quantity { get; set; }
    public decimal line_total { get; set; }
    public string? note { get; set; }
    public bool? is_gift { get; set; }
}
