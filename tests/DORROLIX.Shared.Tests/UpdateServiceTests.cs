/*
 * Serves a fixed version reply from a local `HttpListener` to test `UpdateService.CheckForUpdate`.
 * An update is reported for an older client version, and none when the versions are equal. When
 * the server cannot be reached, the result has no update and an empty server version. The listener
 * answers exactly two requests, then stops before the third call.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DORROLIX.Shared.Update;
using Xunit;

namespace DORROLIX.Shared.Tests;

public class UpdateServiceTests
{
    [Fact]
    public void UpdateIsReportedOnlyForANewerServerVersionWithAPatch()
    {
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            // Two requests are served, matching the two calls made while the server is up.
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"Version\":\"1.10.0\",\"PatchFileURL\":\"http://127.0.0.1/patch.exe\"}");
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        var api = $"http://127.0.0.1:{port}/CheckVersion.ashx";

        // 1.10.0 counts as newer than 1.9.0, so the parts are compared as numbers, not as text.
        var newer = UpdateService.CheckForUpdate(api, "1.9.0");
        var same = UpdateService.CheckForUpdate(api, "1.10.0");
        serving.Wait(5000);
        // Stopping here makes the third call fail to connect.
        listener.Stop();
        var unreachable = UpdateService.CheckForUpdate(api, "1.0.0");

        Assert.True(newer.HasUpdate);
        Assert.Equal("http://127.0.0.1/patch.exe", newer.PatchFileUrl);
        Assert.False(same.HasUpdate);
        Assert.False(unreachable.HasUpdate);
        Assert.Equal(string.Empty, unreachable.ServerVersion);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the system pick a free port, which is read and then released so
        // that the HttpListener can claim it.
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }
}
