/*
 * Body of an order create or update.
 */
namespace AppWin.Models;

public class CreateOrderRequest
{
    public int BranchId { get; set; }
    public int TableId { get; set; }
    public int DiscountPercent { get; set; }
    public List<CreateOrderItemRequest> Items { get; set; } = new();
}
