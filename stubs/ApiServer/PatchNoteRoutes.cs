// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
namespace ApiServer;

/// <summary>
/// Patch notes as staff write, publish and delete them at /admin/patchnotes; every launcher reads
/// the published ones from the same list (CommunityRoutes.PatchNotes) at /patchnotes. The
/// editor's images are kept as uploaded and served at /patchnotes/images/{name}.
/// </summary>
public static class PatchNoteRoutes
{
    private static List<CommunityRoutes.PatchNote> Notes => CommunityRoutes.PatchNotes;

    private static readonly Dictionary<string, (byte[] Bytes, string Type)> Images = new();
    private const long MaxImageBytes = 8L * 1024 * 1024;

    private static IEnumerable<CommunityRoutes.PatchNote> Ordered() => Notes.OrderByDescending(n => n.Pinned).ThenByDescending(n => n.PublishedAt);

    public static void Map(WebApplication app)
    {
        app.MapGet("/admin/patchnotes", (int? limit) =>
        {
            lock (Store.Gate)
                return Results.Json(Ordered().Take(limit ?? 200).Select(n => new
                {
                    id = n.Id, version = n.Version, title = n.Title, summary = n.Summary, body = n.Body, tags = n.Tags, publishedAt = n.PublishedAt,
                    isPublished = n.IsPublished, pinned = n.Pinned,
                }).ToList());
        }).Need("content.news");

        app.MapPost("/admin/patchnotes", async (HttpContext ctx) =>
        {
            var b = await Store.BodyAsync(ctx);
            if (string.IsNullOrWhiteSpace(b.Str("Title"))) return Store.Fail("Give the note a title.");
            lock (Store.Gate)
            {
                var n = Guid.TryParse(b.Str("Id"), out var id) ? Notes.FirstOrDefault(x => x.Id == id) : new CommunityRoutes.PatchNote();
                if (n == null) return Store.Fail("No such note.");
                if (!Notes.Contains(n)) Notes.Add(n);
                (n.Version, n.Title, n.Summary, n.Body, n.Tags) = (b.Str("Version"), b.Str("Title"), b.Str("Summary"), b.Str("Body"), b.Str("Tags"));
                (n.PublishedAt, n.IsPublished, n.Pinned) = (((DateTime?)b["PublishedAt"])?.ToUniversalTime() ?? DateTime.UtcNow, (bool?)b["IsPublished"] == true, (bool?)b["Pinned"] == true);
            }
            AuditRoutes.Add(Store.Caller(ctx), "PatchNote", null, b.Str("Title"));
            return Store.Ok("Saved.");
        }).Need("content.news");

        app.MapPost("/admin/patchnotes/upload-image", async (HttpContext ctx) =>
        {
            var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["file"] : null;
            if (file == null || file.ContentType?.StartsWith("image/") != true) return Results.Json(new { error = "Send a PNG, JPEG, GIF or WebP image." }, statusCode: 400);
            if (file.Length > MaxImageBytes) return Results.Json(new { error = "The image is over the 8 MB cap." }, statusCode: 413);
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            string name = Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName).ToLowerInvariant();
            lock (Store.Gate) Images[name] = (ms.ToArray(), file.ContentType);
            return Results.Json(new { url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/patchnotes/images/{name}" });
        }).Need("content.news");

        app.MapGet("/patchnotes/images/{name}", (string name) =>
        {
            lock (Store.Gate) return Images.TryGetValue(name, out var img) ? Results.Bytes(img.Bytes, img.Type) : Results.NotFound();
        });

        app.MapPost("/admin/patchnotes/{id:guid}/publish", async (HttpContext ctx, Guid id) =>
        {
            bool on = (bool?)(await Store.BodyAsync(ctx))["Published"] == true;
            lock (Store.Gate)
            {
                if (Notes.FirstOrDefault(x => x.Id == id) is not { } n) return Store.Fail("No such note.");
                n.IsPublished = on;
            }
            AuditRoutes.Add(Store.Caller(ctx), "PatchNotePublish", null, id + " " + on);
            return Store.Ok(on ? "Published." : "Unpublished.");
        }).Need("content.news");

        app.MapDelete("/admin/patchnotes/{id:guid}", (HttpContext ctx, Guid id) =>
        {
            lock (Store.Gate)
                if (Notes.RemoveAll(x => x.Id == id) == 0) return Store.Fail("No such note.");
            AuditRoutes.Add(Store.Caller(ctx), "PatchNoteDelete", null, id.ToString());
            return Store.Ok("Deleted.");
        }).Need("content.news");
    }
}
