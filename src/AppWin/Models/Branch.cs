/*
 * A store branch as the backend returns it (snake_case names, as sent).
 */
namespace AppWin.Models;

public class Branch
{
    public int branch_id { get; set; }
    public string? code { get; set; }
    public string? name { get; set; }
    public string? address { get; set; }
    public string? description { get; set; }
}
