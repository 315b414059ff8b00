// Stand-in for nopCommerce 4.70: starts the MasterCard gateway stand-in and the host that loads the plugin.
var gateway = NopHost.HostApp.BuildGateway(args);
if (gateway != null)
    await gateway.StartAsync();
var host = NopHost.HostApp.Build(args);
await NopHost.HostApp.InitializeAsync(host);
await host.RunAsync();
