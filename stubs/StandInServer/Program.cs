// Stand-in server for the outside services that Talrelix talks to and that can't be had here:
// the GardaNo diagnostics hub, the OpenAI and LM Studio APIs, and the Talrelix Cloud API.
// Start it on this machine with --urls http://127.0.0.1:PORT; the README says which settings point the program at it.
using Talrelix.StandInServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.MapGardaNo();
app.MapAiProviders(args);
app.MapTalrelixCloud();
app.Run();
