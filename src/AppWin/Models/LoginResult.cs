/*
 * Answer of a successful login.
 */
namespace AppWin.Models;

public class LoginResult
{
    public string? token { get; set; }
    public LoginUser? user { get; set; }
}
