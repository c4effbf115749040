// Part of the API stand-in: a plain in-memory replacement for the game's web API, not its server (see Program.cs).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace ApiServer;

/// <summary>
/// The static-file hosts and the gated manifest. The game files are those of a folder the stand-in
/// fills itself at start (client/, beside it); the manifest lists them the way the launcher's
/// ClientPublisher writes it (name, url, size, MD5), for the live channel at the root, the test
/// channel under /test and the signed-in copy at /launcher/manifest, which refuses whom the port
/// gate refuses (ServerRoutes.PlayRefusal). GetLauncherInfo.json names a
/// launcher bundle the stand-in packs itself (placeholder files, flat, as LauncherPublisher packs
/// them), with its SHA-256. It claims the version the launcher builds as (1.0.0.0), so a launcher
/// run against the stand-in is current and never installs the placeholders. Its icon_base points
/// the launcher's icon CDN here too: each registered market item's icon is a blank placeholder,
/// at the content-addressed key the launcher's IconNaming gives its icon path.
///
/// Routes under /_standin play what a real server does on its own, for the tests: take the file
/// lists offline, or serve a file whose bytes don't match its listed hash.
/// </summary>
public static class FileRoutes
{
    private const string LauncherVersion = "1.0.0.0";
    private static readonly string Root = Path.Combine(AppContext.BaseDirectory, "client");
    private static readonly ConcurrentDictionary<string, bool> Damaged = new(StringComparer.OrdinalIgnoreCase);
    private static volatile bool _offline;
    private static byte[] _bundle;
    /// <summary>
    /// The few items the client's loc file names (key, name, description), which staff can register
    /// on the market; the A Coin is MarketRoutes.CoinKey.
    /// </summary>
    private static readonly (int Key, string Name, string Description)[] ItemNames =
    {
        (MarketRoutes.CoinKey, "A Coin", "A coin traded on the market for silver."),
        (10010, "Iron Longsword", "A plain blade of forged iron."),
        (10020, "Ash Shortbow", "A light bow cut from ash wood."),
        (11010, "Leather Jerkin", "Hardened leather armour for the body."),
        (16010, "Minor Healing Potion", "Restores a little health at once."),
        (16020, "Minor Mana Potion", "Restores a little mana at once."),
    };
    /// <summary>A 1×1 transparent PNG (grey and alpha, 8 bits).</summary>
    private static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");

    public static void Map(WebApplication app)
    {
        Fill();
        _bundle = Bundle();

        app.MapGet("/GetLauncherInfo.json", (HttpContext ctx) => Results.Json(new Dictionary<string, object>
        {
            ["launcher_version"] = LauncherVersion,
            ["bundle_url"] = Host(ctx) + "/TalviRo-Launcher.zip?v=" + LauncherVersion,
            ["bundle_sha256"] = Convert.ToHexStringLower(SHA256.HashData(_bundle)),
            ["bundle_size"] = _bundle.Length,
            ["icon_base"] = Host(ctx),
        }));
        app.MapGet("/TalviRo-Launcher.zip", () => Results.Bytes(_bundle, "application/zip"));

        app.MapGet("/icons/{**key}", (string key) =>
        {
            lock (Store.Gate)
                return MarketAdminRoutes.Entries.Any(e => IconKey(MarketRoutes.IconPath(e.MainKey)) == "icons/" + key) ? Results.Bytes(BlankPng, "image/png") : Results.NotFound();
        });

        app.MapGet("/GameFileList.json", Manifest);
        app.MapGet("/test/GameFileList.json", Manifest);
        app.MapGet("/launcher/manifest", (HttpContext ctx) =>
        {
            var a = Store.Caller(ctx);
            if (a == null) return Results.Unauthorized();
            return ServerRoutes.PlayRefusal(a) ?? Manifest(ctx);
        });

        app.MapGet("/files/{**rel}", (string rel) =>
        {
            string full = Path.GetFullPath(Path.Combine(Root, rel));
            if (!full.StartsWith(Root + Path.DirectorySeparatorChar) || !File.Exists(full)) return Results.NotFound();
            byte[] bytes = File.ReadAllBytes(full);
            if (Damaged.ContainsKey(rel) && bytes.Length > 0) bytes[0] ^= 0xFF;
            return Results.Bytes(bytes, "application/octet-stream");
        });

        app.MapPost("/_standin/files/offline", (bool on) => { _offline = on; return Results.Ok(); });
        app.MapPost("/_standin/files/damage", (string path, bool on) =>
        {
            if (on) Damaged[path] = true;
            else Damaged.TryRemove(path, out _);
            return Results.Ok();
        });
    }

    private static string Host(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host;

    /// <summary>
    /// An icon path's object key: the first 10 bytes of SHA-256 over the salt and the path, in hex,
    /// under its first two characters (the stand-in's paths are already in IconNaming's normal form).
    /// </summary>
    private static string IconKey(string path)
    {
        string hex = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("talviro/icons/v1\n" + path)))[..20];
        return $"icons/v1/{hex[..2]}/{hex}.png";
    }

    private static IResult Manifest(HttpContext ctx)
    {
        if (_offline) return Results.StatusCode(503);
        var list = Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories)
            .Select(full => Path.GetRelativePath(Root, full).Replace(Path.DirectorySeparatorChar, '/'))
            .OrderBy(rel => rel, StringComparer.Ordinal)
            .Select(rel => new
            {
                name = rel.Substring(rel.LastIndexOf('/') + 1),
                url = Host(ctx) + "/files/" + string.Join("/", rel.Split('/').Select(Uri.EscapeDataString)),
                size = new FileInfo(Path.Combine(Root, rel)).Length,
                hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(Path.Combine(Root, rel)))),
            });
        return Results.Json(list);
    }

    /// <summary>A small client: the two root files, and a few files in each folder the launcher owns.</summary>
    private static void Fill()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        var files = new Dictionary<string, int>
        {
            ["Paz/pad00000.meta"] = 2048,
            ["Paz/PAD00001.PAZ"] = 256 * 1024,
            ["bin64/client.bin"] = 64 * 1024,
        };
        int seed = 0;
        foreach (var (rel, size) in files)
        {
            var bytes = new byte[size];
            new Random(++seed).NextBytes(bytes);
            Write(rel, bytes);
        }
        Write("ads/languagedata_en.loc", Loc(CommunityRoutes.BossNames.Select(b => (6u, b.Key, (byte)0, b.Value))
            .Concat(ItemNames.SelectMany(i => new[] { (0u, i.Key, (byte)0, i.Name), (0u, i.Key, (byte)1, i.Description) }))));
        Write("Resource.ini", "[Options]\r\nGraphics=2\r\n"u8.ToArray());
        Write("service.ini", "[Service]\r\nType=live\r\n"u8.ToArray());
    }

    /// <summary>
    /// A loc file as LocFileReader reads it: the raw size, then zlib of one record per string
    /// (length, type (0 item, 6 character), key, subcategory 0, group 0, slot (0 name, 1 description),
    /// the UTF-16 text, 4 spare bytes).
    /// </summary>
    private static byte[] Loc(IEnumerable<(uint Type, int Key, byte Slot, string Text)> records)
    {
        using var raw = new MemoryStream();
        using (var w = new BinaryWriter(raw, System.Text.Encoding.Unicode, true))
            foreach (var (type, key, slot, text) in records)
            {
                w.Write((uint)text.Length); w.Write(type); w.Write(key); w.Write((short)0); w.Write((byte)0); w.Write(slot);
                w.Write(text.ToCharArray()); w.Write(0u);
            }
        using var file = new MemoryStream();
        file.Write(BitConverter.GetBytes((uint)raw.Length));
        using (var z = new ZLibStream(file, CompressionLevel.Optimal, true)) raw.WriteTo(z);
        return file.ToArray();
    }

    private static void Write(string rel, byte[] bytes)
    {
        string full = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllBytes(full, bytes);
    }

    /// <summary>The launcher's exe and its .config, placeholders, zipped flat.</summary>
    private static byte[] Bundle()
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[]
            {
                ("Quavilia.exe", "Stand-in launcher build " + LauncherVersion),
                ("Quavilia.exe.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration/>"),
            })
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
        }
        return ms.ToArray();
    }
}
