/*
 * Stand-in for the app's REST backend, which cannot be had here: the api/auth routes. Login hands
 * out a token with the user's role, scopes and branch ids; logout drops the token. Branches, roles
 * and staff accounts are kept here too. Bodies are camelCase as ApiClient builds them; rows go out
 * snake_case.
 */
using System.Security.Cryptography;
using static Backend.StandInBackend;

namespace Backend;

/// <summary>
/// Maps the auth, branch, role and account routes onto one shared Store, and every handler that
/// reads or writes it holds a lock on it, so requests never interleave their changes. Login stores
/// a random 24-byte token, written as 48 hex characters, against the user id in db.Tokens. Logout
/// takes the token from the Authorization header after its first seven characters. Password change
/// finds the user through CurrentUser. A new branch gets the code CN plus its id padded to three
/// digits, so id 5 gives CN005. Account create and update both go through the Store-taking Fill,
/// which checks the body and then copies it.
/// </summary>
public static class AuthRoutes
{
    private record LoginBody(string? Username, string? Password);
    private record PasswordBody(string? CurrentPassword, string? NewPassword);
    private record BranchBody(int BranchId, string? Name, string? Address, string? Description);
    private record UserBody(string? Username, string? Password, string? FullName, string? Phone, string? Email,
        string? RoleLevel, int[]? BranchIds, string[]? Scopes);

    public static void Map(WebApplication app, Store db)
    {
        app.MapPost("/api/auth/login", (LoginBody body) =>
        {
            lock (db)
            {
                var user = db.Users.FirstOrDefault(u => u.username == body.Username?.Trim());
                if (user is null || user.Password != body.Password)
                    return Refuse("Sai tên đăng nhập hoặc mật khẩu", StatusCodes.Status401Unauthorized);

                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                db.Tokens[token] = user.user_id;
                return Results.Ok(new
                {
                    token,
                    user = new
                    {
                        user.username,
                        fullName = user.full_name,
                        roleLevel = user.role_level,
                        user.scopes,
                        branchIds = user.branch_ids
                    }
                });
            }
        });

        app.MapGet("/api/auth/permissions/login-mobile-content", () => Results.Ok(new
        {
            html = "<h3>Bán hàng tại quầy</h3><p>Đăng nhập bằng tài khoản do quản lý cửa hàng cấp.</p>"
        }));

        app.MapPost("/api/auth/permissions/logout", (HttpContext context) =>
        {
            var token = context.Request.Headers.Authorization.ToString()[7..].Trim();
            lock (db)
                db.Tokens.Remove(token);
            return Results.Ok(new { message = "Đã đăng xuất" });
        });

        app.MapPost("/api/auth/permissions/change-password", (HttpContext context, PasswordBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.NewPassword) || body.NewPassword.Length < 4)
                return Invalid("Mật khẩu mới phải có ít nhất 4 ký tự");
            lock (db)
            {
                var user = CurrentUser(context);
                if (user.Password != body.CurrentPassword)
                    return Refuse("Mật khẩu hiện tại không đúng");
                user.Password = body.NewPassword;
                return Results.Ok(new { message = "Đã đổi mật khẩu" });
            }
        });

        app.MapGet("/api/auth/branches", () =>
        {
            lock (db)
                return Results.Ok(db.Branches.ToList());
        });

        app.MapPost("/api/auth/branches", (BranchBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Invalid("Tên chi nhánh không được trống");
            lock (db)
            {
                var branch = new BranchRow { branch_id = db.NextId() };
                branch.code = $"CN{branch.branch_id:D3}";
                Fill(branch, body);
                db.Branches.Add(branch);
                return Results.Ok(branch);
            }
        });

        app.MapPut("/api/auth/branches", (BranchBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Invalid("Tên chi nhánh không được trống");
            lock (db)
            {
                var branch = db.Branches.FirstOrDefault(b => b.branch_id == body.BranchId);
                if (branch is null)
                    return Refuse("Không tìm thấy chi nhánh", StatusCodes.Status404NotFound);
                Fill(branch, body);
                return Results.Ok(branch);
            }
        });

        app.MapDelete("/api/auth/branches/{id:int}", (int id) =>
        {
            lock (db)
                return db.Branches.RemoveAll(b => b.branch_id == id) > 0
                    ? Results.Ok(new { message = "Đã xóa chi nhánh" })
                    : Refuse("Không tìm thấy chi nhánh", StatusCodes.Status404NotFound);
        });

        app.MapGet("/api/auth/permissions/roles", () =>
        {
            lock (db)
                return Results.Ok(db.Roles.ToList());
        });

        app.MapGet("/api/auth/permissions/users", () =>
        {
            lock (db)
                return Results.Ok(db.Users.ToList());
        });

        app.MapPost("/api/auth/permissions/users", (UserBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Password))
                return Invalid("Mật khẩu không được trống khi tạo mới");
            lock (db)
            {
                var user = new UserRow { role_level = "staff" };
                var error = Fill(db, user, body);
                if (error is not null)
                    return error;
                user.user_id = db.NextId();
                db.Users.Add(user);
                return Results.Ok(user);
            }
        });

        app.MapPut("/api/auth/permissions/users/{id:int}", (int id, UserBody body) =>
        {
            lock (db)
            {
                var user = db.Users.FirstOrDefault(u => u.user_id == id);
                if (user is null)
                    return Refuse("Không tìm thấy tài khoản", StatusCodes.Status404NotFound);
                return Fill(db, user, body) ?? Results.Ok(user);
            }
        });
    }

    private static void Fill(BranchRow branch, BranchBody body)
    {
        branch.name = body.Name!.Trim();
        branch.address = body.Address;
        branch.description = body.Description;
    }

    /// <summary>
    /// Checks the body against the other accounts and the roles, then copies it onto the user. A
    /// blank password, role level or username, or a missing branch or scope list, keeps the value
    /// the user has. Returns the refusal, or null when the user was filled.
    /// </summary>
    private static IResult? Fill(Store db, UserRow user, UserBody body)
    {
        var username = string.IsNullOrWhiteSpace(body.Username) ? user.username : body.Username.Trim();
        if (string.IsNullOrWhiteSpace(username))
            return Invalid("Tên đăng nhập không được trống");
        if (db.Users.Any(u => u != user && u.username == username))
            return Refuse("Tên đăng nhập đã tồn tại");
        var roleLevel = string.IsNullOrWhiteSpace(body.RoleLevel) ? user.role_level : body.RoleLevel.Trim();
        if (!db.Roles.Any(r => r.name == roleLevel))
            return Invalid($"Vai trò không hợp lệ: {roleLevel}");

        user.username = username;
        if (!string.IsNullOrWhiteSpace(body.Password))
            user.Password = body.Password;
        user.full_name = body.FullName;
        user.phone = body.Phone;
        user.email = body.Email;
        user.role_level = roleLevel;
        user.branch_ids = body.BranchIds ?? user.branch_ids;
        user.scopes = body.Scopes ?? user.scopes;
        return null;
    }
}
