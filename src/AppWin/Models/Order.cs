/*
 * An order with its lines, snapshot and log. Status is "active", "paid" or "canceled".
 */
namespace AppWin.Models;

public class Order
{
    public int order_id { get; set; }
    public int branch_id { get; set; }
    public string? branch_name { get; set; }
    public int table_id { get; set; }
    public string? table_name { get; set; }
    public string? status { get; set; }
    public decimal discount_percent { get; set; }
    public decimal total_amount { get; set; }
    public DateTime created_at { get; set; }
    public DateTime? updated_at { get; set; }
    public List<OrderItem>? items { get; set; }
    public OrderSnapshot? snapshot { get; set; }
    public List<OrderLogAction>? log_action { get; set; }
}
