/*
 * The state kept with an order: status, payment method, transfer proof and the lines.
 */
namespace AppWin.Models;

public class OrderSnapshot
{
    public string? status { get; set; }
    public string? payment_method { get; set; }
    public OrderTransferProof? transfer_proof { get; set; }
    public List<OrderItem>? items { get; set; }
}
