/*
 * Drives the proxy end to end. A real pipe server plays uC, commands cross the pipe into a
 * recording COM client, and events raised on that client cross back to the server, where a
 * blocking collection lets each test wait for them. Commands run inline through the immediate
 * dispatcher, so each is recorded on the proxy's pipe read thread as soon as it is read.
 */
using System.Collections.Concurrent;
using AvayaOneXAgentProxy.ComInterop;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;
using Microsoft.Extensions.Logging.Abstractions;

namespace AvayaOneXAgentProxy.Tests;

/// <summary>
/// A real pipe server stands where uC stands; the proxy joins it through its real pipe client.
/// </summary>
public sealed class AvayaProxyTests : IDisposable
{
    private static readonly ProxyMessage DeviceConnected = new((int)ProxyEventState.DeviceConnected, 0);

    private readonly PipeServer<ProxyMessage> _uc;
    private readonly BlockingCollection<ProxyMessage> _atUc = new();
    private readonly RecordingComClient _comClient = new();
    private readonly AvayaProxy _proxy;

    public AvayaProxyTests()
    {
        // A fresh name for each test instance keeps one test from joining another test's server.
        var name = "test-" + Guid.NewGuid().ToString("N");
        var codec = new JsonMessageCodec<ProxyMessage>();
        _uc = new PipeServer<ProxyMessage>(name, codec);
        _uc.OnMessage += _atUc.Add;
        _uc.Start();
        _proxy = new AvayaProxy(NullLogger<AvayaProxy>.Instance, new PipeClient<ProxyMessage>(name, codec), _comClient, new ImmediateDispatcher());
        _proxy.Start();

        // Attach is recorded during Start itself, because the immediate dispatcher runs the posted
        // attach at once.
        Assert.Equal("Attach", _comClient.Calls.TakeWithin());
        // The client is attached, so the proxy tells uC once the pipe is joined.
        Assert.Equal(DeviceConnected, _atUc.TakeWithin());
    }

    public void Dispose()
    {
        // Disposing the proxy also records Dispose on the fake client, which no test takes.
        _proxy.Dispose();
        _uc.Dispose();
    }

    [Theory]
    [InlineData(ProxyCommandState.AcceptCall, "AnswerCall(7)")]
    [InlineData(ProxyCommandState.TerminateCall, "HangupCall(7)")]
    [InlineData(ProxyCommandState.HoldCall, "HoldCall(7)")]
    [InlineData(ProxyCommandState.ResumeCall, "UnholdCall(7)")]
    [InlineData(ProxyCommandState.MuteOnCall, "MuteCall")]
    [InlineData(ProxyCommandState.MuteOffCall, "UnmuteCall")]
    [InlineData(ProxyCommandState.DeviceConnected, "Attach")]
    [InlineData(ProxyCommandState.DeviceDisconnected, "Detach")]
    [InlineData(ProxyCommandState.Unknown, null)]
    [InlineData((ProxyCommandState)99, null)]
    public void CommandFromUcBecomesItsComCall(ProxyCommandState state, string? expected)
    {
        // The id 7 reaches the COM call as a short; Unknown and the out-of-range 99 map to no call
        // and are only logged.
        _uc.Send(new ProxyMessage((int)state, 7));
        // A command behind it shows that the first one has been handled.
        _uc.Send(new ProxyMessage((int)ProxyCommandState.AcceptCall, 99));

        // Both messages come through one read loop in order, so for an ignored command the first
        // call taken is AnswerCall(99).
        if (expected != null)
            Assert.Equal(expected, _comClient.Calls.TakeWithin());
        Assert.Equal("AnswerCall(99)", _comClient.Calls.TakeWithin());
    }

    [Theory]
    [InlineData(AvayaEventType.Incoming, 7, ProxyEventState.IncomingCall, 7)]
    [InlineData(AvayaEventType.Established, 7, ProxyEventState.AnsweredCall, 7)]
    [InlineData(AvayaEventType.Created, 7, ProxyEventState.OutgoingCall, 7)]
    [InlineData(AvayaEventType.Ended, 7, ProxyEventState.TerminateCall, 7)]
    [InlineData(AvayaEventType.Held, 7, ProxyEventState.HoldCall, 7)]
    [InlineData(AvayaEventType.Unheld, 7, ProxyEventState.ResumeCall, 7)]
    [InlineData(AvayaEventType.Mute, 1, ProxyEventState.MuteOnCall, 0)]
    [InlineData(AvayaEventType.Mute, 0, ProxyEventState.MuteOffCall, 0)]
    [InlineData(AvayaEventType.Updated, 7, null, 0)]
    public void ComEventReachesUcAsItsState(AvayaEventType type, int value, ProxyEventState? expected, int callId)
    {
        // Raise runs the proxy's handler on the test thread, which writes the message to the pipe
        // before returning.
        _comClient.Raise(type, value);
        // An event behind it shows that the first one has been handled.
        _comClient.Raise(AvayaEventType.Ended, 99);

        // Mute goes out with CallId 0 whatever its value, and Updated has no mapping, so nothing
        // reaches uC for it.
        if (expected is { } state)
            Assert.Equal(new ProxyMessage((int)state, callId), _atUc.TakeWithin());
        Assert.Equal(new ProxyMessage((int)ProxyEventState.TerminateCall, 99), _atUc.TakeWithin());
    }

    [Fact]
    public void AttachTellsUcTheDeviceIsConnected()
    {
        // The constructor already took the first DeviceConnected, so this one comes from the
        // raised change alone.
        _comClient.RaiseConnectionChanged(true);
        Assert.Equal(DeviceConnected, _atUc.TakeWithin());
    }
}
