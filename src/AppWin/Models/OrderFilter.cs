/*
 * Query of the orders list. Null fields are left out of the query.
 */
namespace AppWin.Models;

public class OrderFilter
{
    public int? branchId { get; set; }
    public int? tableId { get; set; }
    public string? startDate { get; set; }
    public string? endDate { get; set; }
    public string? status { get; set; }
    public string? paymentMethod { get; set; }
    public string? orderCode { get; set; }
    public int? page { get; set; }
    public int? limit { get; set; }
}
