/*
 * A product category of a branch. Status is "active" or "deactive".
 */
namespace AppWin.Models;

public class Category
{
    public int category_id { get; set; }
    public int branch_id { get; set; }
    public string? name { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}
