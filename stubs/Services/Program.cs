// Stand-in for the servers ValsaLin talks to, on one local address: Gladia's API under /v2/ and
// the team's agent server under /api/. Start options (all optional):
//   --GladiaKey=…    the Gladia key it accepts (default gladia-test)
//   --AgentCode=…    the team's access code it accepts (default equipe-test)
//   --Planning, --Trello, --Devin=true|false   what the team enabled (default true)
//   --Destination=…  where detected tasks go (default a Trello board)
//   --urls=…         where it listens (default http://localhost:3000)
using ValsaLin.Services;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] == null) builder.WebHost.UseUrls("http://localhost:3000");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Stopping it drops the open sockets at once, as a crashed server would.
builder.Services.Configure<HostOptions>(options => options.ShutdownTimeout = TimeSpan.FromSeconds(1));
var app = builder.Build();
app.UseWebSockets();
Gladia.Map(app, app.Configuration["GladiaKey"] ?? "gladia-test");
Agent.Map(app, new AgentOptions(
    app.Configuration["AgentCode"] ?? "equipe-test",
    app.Configuration.GetValue("Planning", true),
    app.Configuration.GetValue("Trello", true),
    app.Configuration.GetValue("Devin", true),
    app.Configuration["Destination"] ?? "https://trello.com/b/equipe/taches"));
app.Run();
