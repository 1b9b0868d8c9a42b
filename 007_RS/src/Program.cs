/*
 * Builds a host that can run as the Windows service "SolleTor.Keeper.RS" and hosts two background
 * services.
 */
using SolleTor.Keeper.RS;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "SolleTor.Keeper.RS";
});
builder.Services.AddHostedService<Worker>();
builder.Services.AddHostedService<KeeperBeaconHostedService>();

var host = builder.Build();
host.Run();
