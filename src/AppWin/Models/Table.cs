/*
 * A table of a branch. Status is "active" or "deactive".
 */
namespace AppWin.Models;

public class Table
{
    public int table_id { get; set; }
    public int branch_id { get; set; }
    public string? code { get; set; }
    public string? name { get; set; }
    public int seats { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}
