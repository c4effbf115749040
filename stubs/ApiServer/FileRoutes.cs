namespace ApiServer;

/// <summary>
/// The static-file hosts: GetLauncherInfo.json and the public game-file manifest, for the live
/// channel at the root and the test channel under /test. The manifest lists the files of a folder
/// the stand-in fills itself.
/// </summary>
public static class FileRoutes
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/GetLauncherInfo.json", () => Results.Json(new
        {
            launcherVersion = typeof(FileRoutes).Assembly.GetName().Version?.ToString(),
        }));
        app.MapGet("/GameFileList.json", () => Results.Json(Array.Empty<object>()));
        app.MapGet("/test/GameFileList.json", () => Results.Json(Array.Empty<object>()));
    }
}
