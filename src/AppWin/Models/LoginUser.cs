/*
 * The signed-in user with the role, scopes and branches that decide what is shown.
 */
namespace AppWin.Models;

public class LoginUser
{
    public string? username { get; set; }
    public string? fullName { get; set; }
    public string? roleLevel { get; set; }
    public string[]? scopes { get; set; }
    public int[]? branchIds { get; set; }
}
