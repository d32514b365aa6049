/*
 * Checks the COM client with no one-X Agent to reach: fake registry hives stand in for both hives,
 * and the client's event sink is called directly to see which session events reach EventReceived.
 */
using System.Reflection;
using AvayaOneXAgentProxy.ComInterop;
using Microsoft.Extensions.Logging.Abstractions;

namespace AvayaOneXAgentProxy.Tests;

public sealed class AvayaComClientTests
{
    private static AvayaComClient NewClient() =>
        new(NullLogger<AvayaComClient>.Instance,
            new AvayaRegistryHelper(NullLogger<AvayaRegistryHelper>.Instance, new FakeHive(), new FakeHive()));

    [Fact]
    public void AttachWithoutOneXAgentFailsAndLeavesCommandsHarmless()
    {
        using var client = NewClient();
        var changes = 0;
        client.ConnectionChanged += _ => changes++;

        // With empty fake hives the test expects Attach to fail, to raise no ConnectionChanged,
        // and to leave a later command callable without throwing.
        Assert.False(client.Attach());
        Assert.False(client.IsAttached);
        Assert.Equal(0, changes);
        client.AnswerCall(1);
    }

    /// <summary>
    /// Only COM calls the sink, so the test reaches the client's own sink as COM would.
    /// </summary>
    [Fact]
    public void RemoteSessionsAreDroppedOnceAndOnlyForTheirOwnKind()
    {
        using var client = NewClient();
        var sink = (AvayaEventSink)typeof(AvayaComClient)
            .GetField("_eventSink", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(client)!;
        var events = new List<(AvayaEventType, int)>();
        client.EventReceived += (type, value) => events.Add((type, value));

        // The expected list traces this order: the Ex call with true for session 5 drops only the
        // next created event for 5, so Incoming 5 and the second created 5 pass; for 6 the
        // incoming Ex drops only incoming 6; the Ex calls raise nothing themselves.
        sink.SessionCreatedEventEx(5, true);
        sink.IncomingSessionEvent(5);
        sink.SessionCreatedEvent(5);
        sink.SessionCreatedEvent(5);
        sink.IncomingSessionEventEx(6, true);
        sink.SessionCreatedEvent(6);
        sink.IncomingSessionEvent(6);
        sink.MuteStateEvent(65535);

        Assert.Equal(
            [(AvayaEventType.Incoming, 5), (AvayaEventType.Created, 5), (AvayaEventType.Created, 6), (AvayaEventType.Mute, 65535)],
            events);
    }
}
