using System.Runtime.Versioning;
using AvayaOneXAgentProxy;
using AvayaOneXAgentProxy.ComInterop;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using Microsoft.Extensions.Logging;

var pipeName = args.Length > 0 ? args[0] : "AvayaOneXAgentProxy";
using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());

var registryHelper = new AvayaRegistryHelper(loggerFactory.CreateLogger<AvayaRegistryHelper>());
var comClient = new AvayaComClient(loggerFactory.CreateLogger<AvayaComClient>(), registryHelper);
var dispatcher = new StaDispatcher(loggerFactory.CreateLogger<StaDispatcher>());
var pipe = new PipeClient<ProxyMessage>(pipeName, new JsonMessageCodec<ProxyMessage>());
var proxy = new AvayaProxy(loggerFactory.CreateLogger<AvayaProxy>(), pipe, comClient, dispatcher);

using var stopRequested = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopRequested.Set();
};

proxy.Start();
stopRequested.Wait();

// The proxy posts the COM client's Dispose, so the dispatcher goes after it and runs that post
// before its thread ends.
proxy.Dispose();
dispatcher.Dispose();
pipe.Dispose();

/// <summary>
/// The start needs COM, the registry and user32, which only Windows has.
/// </summary>
[SupportedOSPlatform("windows")]
internal partial class Program;
