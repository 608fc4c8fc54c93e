/*
 * One cart line of an order create or update.
 */
namespace AppWin.Models;

public class CreateOrderItemRequest
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public string? Note { get; set; }
    public bool IsGift { get; set; }
}
