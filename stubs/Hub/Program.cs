// Stand-in for the hub: dotnet run --project stubs/Hub -- [port] [settings file] [files folder]
using HubStub;

int port = args.Length > 0 ? int.Parse(args[0]) : 6431;
string settings = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "hub-settings.json");
string files = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "files");
var hub = await Hub.Start(port, settings, files);
await hub.App.WaitForShutdownAsync();
