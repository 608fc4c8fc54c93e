/*
 * One entry of an order's log: what was done, by whom and when.
 */
namespace AppWin.Models;

public class OrderLogAction
{
    public string? action { get; set; }
    public string? created_by { get; set; }
    public DateTime? created_at { get; set; }
}
