/*
 * A product with its prices; the branch comes from its category.
 */
namespace AppWin.Models;

public class Product
{
    public int product_id { get; set; }
    public int category_id { get; set; }
    public string? name { get; set; }
    public decimal sale_price { get; set; }
    public decimal cost_price { get; set; }
    public int stock_quantity { get; set; }
    public string? image_url { get; set; }
    public string? description { get; set; }
    public string? status { get; set; }
}
