// Stand-in for the game's web API and file hosts, which this project can't have. It is not the
// game's server: a plain in-memory replacement that answers the launcher's ApiHandler on the same
// paths, verbs and JSON shapes, doing the obvious work for each route, so the launcher's jobs can
// run and be tested here. Start it on loopback, e.g.
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
// and point the launcher at it with QUAVILIA_API_BASE=http://127.0.0.1:5080.
//
// STANDIN_ADMIN=user:password makes one account with full admin rights (privilege 5) at start, the
// way a real server's operators would; the tests sign in with it.
//
// Each area's routes sit in a file of their own and are mapped below. Routes under /_standin are
// the stand-in's own: they play what reaches a real server from outside the launcher (the mail it
// sends, a vote site's confirmation, a damaged or unreachable file host, an access lock, what the
// game itself writes), and nothing in the launcher calls them. Admin routes check the caller's
// staff level (StaffRoutes.Need): 401 without a bearer, 403 below the level.
using ApiServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/_standin/health", () => "ok");
Store.SeedAdmin(Environment.GetEnvironmentVariable("STANDIN_ADMIN"));
AuthRoutes.Map(app);
FileRoutes.Map(app);
CommunityRoutes.Map(app);
FriendsRoutes.Map(app);
GameModuleRoutes.Map(app);
StaffRoutes.Map(app);
AuditRoutes.Map(app);
AdminUserRoutes.Map(app);
BanRoutes.Map(app);
CashRoutes.Map(app);
SupportRoutes.Map(app);
ServerRoutes.Map(app);
GameRoutes.Map(app);
ShopRoutes.Map(app);
AccountRoutes.Map(app);
GiftCodeRoutes.Map(app);
MailRoutes.Map(app);
MarketAdminRoutes.Map(app);
ServerShopRoutes.Map(app);
TradeRoutes.Map(app);
PatchNoteRoutes.Map(app);
CommunityAdminRoutes.Map(app);
MarketRoutes.Map(app);
PlayRoutes.Map(app);
LiveRoutes.Map(app);

app.Run();
