/*
 * Runs a real server and client over one uniquely named pipe, checking that both ends report the
 * join, that framed messages cross in both directions, and that the server's loop opens a fresh
 * stream for the next client after the first one goes.
 */
using System.Collections.Concurrent;
using CallControl.Utilities.Pipe.Client;
using CallControl.Utilities.Pipe.Message;
using CallControl.Utilities.Pipe.Server;

namespace AvayaOneXAgentProxy.Tests;

public sealed class PipeTests
{
    [Fact]
    public void MessagesCrossBothWaysAndTheServerTakesTheNextClient()
    {
        var name = "test-" + Guid.NewGuid().ToString("N");
        var codec = new JsonMessageCodec<ProxyMessage>();
        using var server = new PipeServer<ProxyMessage>(name, codec);
        var serverConnections = new BlockingCollection<bool>();
        var atServer = new BlockingCollection<ProxyMessage>();
        server.OnConnected += serverConnections.Add;
        server.OnMessage += atServer.Add;
        server.Start();

        using (var client = new PipeClient<ProxyMessage>(name, codec))
        {
            var clientConnections = new BlockingCollection<bool>();
            var atClient = new BlockingCollection<ProxyMessage>();
            client.OnConnected += clientConnections.Add;
            client.OnMessage += atClient.Add;
            client.Start();
            Assert.True(serverConnections.TakeWithin());
            Assert.True(clientConnections.TakeWithin());

            client.Send(new ProxyMessage(1, 7));
            Assert.Equal(new ProxyMessage(1, 7), atServer.TakeWithin());
            // A negative id shows that the int comes through the JSON round trip unchanged.
            server.Send(new ProxyMessage(4, -2));
            Assert.Equal(new ProxyMessage(4, -2), atClient.TakeWithin());
        }

        // Disposing the client closes its end; the server's read then meets the end of the stream,
        // an IOException, and reports false.
        Assert.False(serverConnections.TakeWithin());
        using var next = new PipeClient<ProxyMessage>(name, codec);
        next.Start();
        Assert.True(serverConnections.TakeWithin());
    }
}
