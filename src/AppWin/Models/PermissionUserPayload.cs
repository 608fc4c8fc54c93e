/*
 * Body of a staff account create or update.
 */
namespace AppWin.Models;

public class PermissionUserPayload
{
    public string? username { get; set; }
    /// <summary>
    /// BuildUserPayload sends null for a blank password, and SaveUserAsync refuses to create an
    /// account without one.
    /// </summary>
    public string? password { get; set; }
    public string? fullName { get; set; }
    public string? phone { get; set; }
    public string? email { get; set; }
    public string? roleLevel { get; set; }
    public int[]? branchIds { get; set; }
    /// <summary>
    /// BuildUserPayload always leaves this null.
    /// </summary>
    public int[]? roleIds { get; set; }
    public string[]? scopes { get; set; }
}
