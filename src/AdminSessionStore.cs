/*
 * Keeps admin sign-ins in a process-wide in-memory map from random token to UTC expiry, with the
 * token sent to the browser as a cookie scoped to /admin. SignIn issues a token, IsAuthorized
 * matches the cookie against the map, and SignOut removes it. Expired entries are removed when
 * checked or by CleanupExpired.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;

namespace GarroVia;

internal static class AdminSessionStore
{
    private const string CookieName = "admin_session";
    /// <summary>
    /// Static, so every request shares these sessions, and all of them are lost when the process
    /// restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> Sessions = new();

    public static bool IsAuthorized(HttpContext context)
    {
        if (context is null)
        {
            return false;
        }

        var token = context.Request.Cookies[CookieName];
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        token = token.Trim();
        if (!Sessions.TryGetValue(token, out var expiresAtUtc))
        {
            return false;
        }

        if (expiresAtUtc <= DateTime.UtcNow)
        {
            // Expired tokens are removed at check time, so they do not stay in the map until
            // CleanupExpired runs.
            Sessions.TryRemove(token, out _);
            return false;
        }

        return true;
    }

    public static void SignIn(HttpContext context)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var token = Guid.NewGuid().ToString("N");
        var expiresAtUtc = DateTime.UtcNow.AddHours(8);
        Sessions[token] = expiresAtUtc;

        context.Response.Cookies.Append(CookieName, token, new CookieOptions
        {
            HttpOnly = true,
            Path = "/admin",
            Expires = new DateTimeOffset(expiresAtUtc),
        });
    }

    public static void SignOut(HttpContext context)
    {
        var token = context.Request.Cookies[CookieName];
        if (!string.IsNullOrWhiteSpace(token))
        {
            Sessions.TryRemove(token.Trim(), out _);
        }

        // The path must match the one used in SignIn, or the browser keeps the /admin cookie.
        context.Response.Cookies.Delete(CookieName, new CookieOptions
        {
            Path = "/admin",
        });
    }

    public static void CleanupExpired()
    {
        var now = DateTime.UtcNow;
        foreach (var pair in Sessions)
        {
            if (pair.Value <= now)
            {
                // ConcurrentDictionary allows removal while it is being enumerated, so no copy of
                // the entries is taken first.
                Sessions.TryRemove(pair.Key, out _);
            }
        }
    }
}
