/*
 * A role the backend knows (admin, manager, staff).
 */
namespace AppWin.Models;

public class PermissionRole
{
    public int role_id { get; set; }
    public string? name { get; set; }
    public string? description { get; set; }
}
