/*
 * Transfer proof attached to an order when it is paid or its proof is replaced.
 */
namespace AppWin.Models;

public class OrderTransferProofPayload
{
    public string? fileId { get; set; }
    public string? fileName { get; set; }
    public string? uploadedAt { get; set; }
}
