/*
 * An uploaded photo of a bank transfer, as the file upload returns it.
 */
namespace AppWin.Models;

public class OrderTransferProof
{
    public string? file_id { get; set; }
    public string? file_name { get; set; }
    public string? view_url { get; set; }
    public DateTime? uploaded_at { get; set; }
}
