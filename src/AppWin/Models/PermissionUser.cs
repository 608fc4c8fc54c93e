/*
 * A staff account with its branches and scopes. branch_display is filled by the view model.
 */
namespace AppWin.Models;

public class PermissionUser
{
    public int user_id { get; set; }
    public string? username { get; set; }
    public string? full_name { get; set; }
    public string? phone { get; set; }
    public string? email { get; set; }
    public string? role_level { get; set; }
    public int[]? branch_ids { get; set; }
    public string[]? scopes { get; set; }
    public string? branch_display { get; set; }
    public string? scope_display => scopes == null ? null : string.Join(", ", scopes);
}
