using System.Net;
using Common.Net.Http;
using Common.Net.Mqtt;
using MQTTnet.Server;
using Xunit;
using HttpClient = Common.Net.Http.HttpClient;
using MqttServer = Common.Net.Mqtt.MqttServer;

namespace Common.Tests.Net;

public class HttpMqttTests
{
    private static (HttpServer Server, HttpClient Client) Start(Action<HttpServer>? configure = null)
    {
        var prefix = $"http://localhost:{SocketTests.FreePort()}/";
        var server = new HttpServer { Prefixes = [prefix] };
        // configure runs before StartAndAccept, so settings such as MaxRequestBodySize apply from
        // the first request.
        configure?.Invoke(server);
        server.StartAndAccept();
        return (server, new HttpClient { BaseAddress = new Uri(prefix) });
    }

    [Fact]
    public async Task HttpServer_dispatches_each_method_with_its_body()
    {
        var (server, client) = Start();
        using var _ = server;
        using var __ = client;
        var seen = new List<string>();
        void Record(string method, HttpListenerContext context, string data)
        {
            // Handlers may run on other threads, so the list is locked; only the media type before
            // any ';' parameters is recorded.
            lock (seen) seen.Add($"{method}:{context.Request.ContentType?.Split(';')[0]}:{data}");
        }
        server.Get += (_, c, d) => Record("GET", c, d);
        server.Post += (_, c, d) => Record("POST", c, d);
        server.Put += (_, c, d) => Record("PUT", c, d);
        server.Delete += (_, c, d) => Record("DELETE", c, d);

        (await client.GetAsTextAsync("a", "t")).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("a", new { A = 1 })).EnsureSuccessStatusCode();
        (await client.PutAsFormAsync("a", new { b = "x y" })).EnsureSuccessStatusCode();
        (await client.DeleteAsTextAsync("a", true)).EnsureSuccessStatusCode();
        // Each helper sets its own content type: text for GET and DELETE, JSON for POST and form
        // encoding for PUT, where the space in "x y" becomes '+'.
        Assert.Equal(["GET:text/plain:t", "POST:application/json:{\"A\":1}", "PUT:application/x-www-form-urlencoded:b=x+y", "DELETE:text/plain:True"], seen);

        // An OPTIONS request is expected to get a wildcard origin and an allow-methods list that
        // includes DELETE.
        using var options = await client.Client!.SendAsync(new HttpRequestMessage(HttpMethod.Options, "a"));
        Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("DELETE", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public async Task HttpServer_answers_500_for_an_oversized_body_and_wildcard_credentials()
    {
        var (server, client) = Start(s => s.MaxRequestBodySize = 4);
        using (server)
        using (client)
        {
            // With a four-byte limit, five bytes give 500 while exactly four are accepted, so the
            // limit is inclusive.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsTextAsync("a", "12345")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsTextAsync("a", "1234")).StatusCode);
        }

        // Allowing credentials together with the wildcard origin is expected to make the GET fail
        // with 500.
        var (credentialed, client2) = Start(s => s.AccessControlAllowCredentials = true);
        using (credentialed)
        using (client2)
            Assert.Equal(HttpStatusCode.InternalServerError, (await client2.GetAsync("a")).StatusCode);
    }

    [Fact]
    public async Task MqttClient_connects_to_MqttServer_and_disconnects()
    {
        var port = SocketTests.FreePort();
        // The MQTTnet options builder binds the default endpoint to loopback on the free port;
        // Initialize returns the configured wrapper used below.
        using var server = new MqttServer { Builder = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port) }.Initialize();
        await server.Server!.StartAsync();
        using var client = new MqttClient { Host = "127.0.0.1", Port = port };
        await client.ConnectAsync();
        Assert.True(client.IsConnected);
        await client.DisconnectAsync();
        Assert.False(client.IsConnected);
        await server.Server.StopAsync();

        // A client built without Host or Port is expected to throw on Initialize.
        Assert.Throws<InvalidOperationException>(() => new MqttClient().Initialize());
    }
}
