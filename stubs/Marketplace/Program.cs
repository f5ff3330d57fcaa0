// Replacement for the marketplace: dotnet run --project stubs/Marketplace -- [port] [session file]
using MarketplaceStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 6440;
string session = args.Length > 1 ? args[1] : "../session.json";
var market = await Marketplace.Start(port, session);
await market.App.WaitForShutdownAsync();
