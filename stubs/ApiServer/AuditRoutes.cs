// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// /admin/audit: what staff did, one row per admin action the stand-in takes, searched newest first
/// by action, actor, target, a keyword in the details and a time window.
/// </summary>
public static class AuditRoutes
{
    public sealed record Row(long Id, string ActionType, string ByUserId, string TargetUserId, string Details, DateTime CreatedAt);

    private static readonly List<Row> Rows = new();

    public static void Add(Account by, string action, string targetUserId, string details)
    {
        lock (Rows) Rows.Add(new Row(Rows.Count + 1, action, by?.UserId, targetUserId, details, DateTime.UtcNow));
    }

    public static List<Row> Recent(int n)
    {
        lock (Rows) return Rows.AsEnumerable().Reverse().Take(n).ToList();
    }

    private static bool Is(string a, string b) => string.IsNullOrWhiteSpace(b) || string.Equals(a, b.Trim(), StringComparison.OrdinalIgnoreCase);

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/audit", (string actionType, string byUserId, string targetUserId, string keyword, DateTime? fromUtc, DateTime? toUtc, int? limit, int? offset) =>
        {
            lock (Rows)
                return Results.Json(Rows.AsEnumerable().Reverse()
                    .Where(r => Is(r.ActionType, actionType) && Is(r.ByUserId, byUserId) && Is(r.TargetUserId, targetUserId)
                        && (string.IsNullOrWhiteSpace(keyword) || (r.Details ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase))
                        && (fromUtc == null || r.CreatedAt >= fromUtc.Value.ToUniversalTime()) && (toUtc == null || r.CreatedAt <= toUtc.Value.ToUniversalTime()))
                    .Skip(offset ?? 0).Take(limit ?? 200).ToList());
        }).Need("logs.audit");

        app.MapGet("/admin/audit/actions", () => { lock (Rows) return Results.Json(Rows.Select(r => r.ActionType).Distinct().OrderBy(x => x).ToList()); }).Need("logs.audit");
        app.MapGet("/admin/audit/by-users", () => { lock (Rows) return Results.Json(Rows.Select(r => r.ByUserId).Where(x => x != null).Distinct().OrderBy(x => x).ToList()); }).Need("logs.audit");
    }
}
