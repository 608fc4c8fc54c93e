/*
 * Stand-in for the app's REST backend, which cannot be had here. Create builds the whole server
 * (Program.cs runs it; tests start it on a free 127.0.0.1 port). Every route except login and the
 * login notice needs a bearer token from login, else 401 with no body. Refusals answer
 * {"message": ...}; malformed input answers {"message": ..., "reasons": {"message": ...}} with the
 * detail under reasons. Times go out as ISO 8601 UTC; "today", "week" and "month" are Vietnam
 * (UTC+7) days.
 */
using System.Globalization;

namespace Backend;

public static class StandInBackend
{
    public static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);
    private const string UserKey = "user";

    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var db = new Store();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if (path.Equals("/api/auth/login", StringComparison.OrdinalIgnoreCase)
                || path.Equals("/api/auth/permissions/login-mobile-content", StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
            UserRow? user;
            lock (db)
                user = db.Tokens.TryGetValue(token, out var userId) ? db.Users.FirstOrDefault(u => u.user_id == userId) : null;
            if (user is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            context.Items[UserKey] = user;
            await next();
        });

        AuthRoutes.Map(app, db);
        CatalogRoutes.Map(app, db);
        OrderRoutes.Map(app, db);
        return app;
    }

    public static UserRow CurrentUser(HttpContext context) => (UserRow)context.Items[UserKey]!;

    /// <summary>A refusal the user can act on: 400 (or the given status) with {"message"}.</summary>
    public static IResult Refuse(string message, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { message }, statusCode: status);

    /// <summary>Malformed input: 400 with a general message and the detail under reasons.</summary>
    public static IResult Invalid(string reason) =>
        Results.Json(new { message = "Dữ liệu không hợp lệ", reasons = new { message = reason } }, statusCode: 400);

    /// <summary>The x-branch-id header, or 0 when it is missing or not a number.</summary>
    public static int HeaderBranchId(HttpRequest request) =>
        int.TryParse(request.Headers["x-branch-id"].ToString(), out var id) ? id : 0;

    /// <summary>Reads an ISO time ("Z" or an offset; none is taken as UTC) as UTC.</summary>
    public static bool TryParseUtc(string? text, out DateTime value) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);

    public static string Blank(string? text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
}
