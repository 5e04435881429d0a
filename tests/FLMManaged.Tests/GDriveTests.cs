using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CloudStandIn;
using FLMManaged;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace FLMManaged.Tests
{
public class GDriveTests : IDisposable
{
    private readonly string settings = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Port 0 lets the system choose a free port, and Urls then gives the address actually bound.
    /// </summary>
    private readonly WebApplication server = DriveStandIn.Start("http://127.0.0.1:0");

    public GDriveTests()
    {
        Environment.SetEnvironmentVariable("GDRIVE_BASE_URI", server.Urls.First() + "/");
    }

    public void Dispose()
    {
        server.StopAsync().Wait();
    }

    private GDriveProxyNET SignedIn()
    {
        SignInStandIn.WriteGoogle(settings);
        var proxy = new GDriveProxyNET(settings);
        OneDriveTests.WaitFor(proxy.IsSignedIn);
        return proxy;
    }

    private static string Md5(string content)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(content))).ToLower();
    }

    [Fact]
    public void TheConstructorSignsInFromTheStoredToken()
    {
        var proxy = SignedIn();
        OneDriveTests.WaitFor(() => proxy.GetEmail() == SignInStandIn.Email);
    }

    [Fact]
    public void UploadedFilesAreListedAcrossPages()
    {
        var proxy = SignedIn();
        var dir = proxy.CreateDir("Songs", "root");
        foreach (var name in new[] { "a.flm", "b.flm", "c.flm" })
        {
            // LocalFile writes the name itself as the content, so each checksum is the MD5 of the
            // name, for example of the text a.flm.
            Assert.Equal(Md5(name), proxy.UploadFile(name, dir.id, OneDriveTests.LocalFile(settings, name)).checksum);
        }

        // With two files to a page, three files need a second list request, so seeing all three
        // shows that the proxy follows nextPageToken.
        var listed = proxy.GetFiles($"'{dir.id}' in parents");
        Assert.Equal(new[] { "a.flm", "b.flm", "c.flm" }, listed.Select(f => f.name).OrderBy(n => n));
        Assert.All(listed, f => Assert.Equal(new[] { dir.id }, f.parents));
        var folders = proxy.GetFiles("mimeType = 'application/vnd.google-apps.folder'");
        Assert.Equal(dir.id, Assert.Single(folders).id);
        Assert.Empty(proxy.GetFiles("name = 'none'"));
    }

    [Fact]
    public void UpdateKeepsTheIdAndDownloadGivesTheNewContent()
    {
        var proxy = SignedIn();
        var file = proxy.UploadFile("a.flm", "root", OneDriveTests.LocalFile(settings, "old"));

        var updated = proxy.UpdateFile(file.id, OneDriveTests.LocalFile(settings, "new"));
        Assert.Equal(file.id, updated.id);
        Assert.Equal(Md5("new"), updated.checksum);

        var downloaded = Path.Combine(settings, "downloaded");
        Assert.True(proxy.DownloadFile(file.id, downloaded));
        Assert.Equal("new", File.ReadAllText(downloaded));
    }

    [Fact]
    public void DeleteTrashesOrRemoves()
    {
        var proxy = SignedIn();
        var file = proxy.UploadFile("a.flm", "root", OneDriveTests.LocalFile(settings, "a"));

        Assert.True(proxy.Delete(file.id, true));
        // Trashing only sets trashed, so the file stays listed under root, marked deleted, until a
        // trashed = false clause filters it out.
        Assert.True(Assert.Single(proxy.GetFiles("'root' in parents")).deleted);
        Assert.Empty(proxy.GetFiles("'root' in parents and trashed = false"));

        Assert.True(proxy.Delete(file.id, false));
        Assert.Empty(proxy.GetFiles("'root' in parents"));
    }

    [Fact]
    public void RefusedCallsGiveNullOrFalse()
    {
        var proxy = SignedIn();
        Assert.Null(proxy.GetFiles("fullText contains 'a'"));
        Assert.False(proxy.DownloadFile("no-such-id", Path.Combine(settings, "downloaded")));
        Assert.False(proxy.Delete("no-such-id", false));
        Assert.Empty(proxy.GetLogErrors());
        Assert.Empty(proxy.GetUserErrors());
    }

    [Fact]
    public void SignOutDeletesTheStoredToken()
    {
        var proxy = SignedIn();
        proxy.SignOut();
        Assert.False(proxy.IsSignedIn());
        Assert.Empty(Directory.GetFiles(Path.Combine(settings, "GDrive")));
    }

    [Fact]
    public void NetworkStatusTellsWhetherTheProbeAnswers()
    {
        // Starting a listener and at once stopping it leaves a loopback port with nothing on it,
        // for the probe to fail against.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var systemProxy = WebRequest.DefaultWebProxy;
        try
        {
            WebRequest.DefaultWebProxy = new WebProxy(server.Urls.First());
            Assert.True(NetworkStatus.IsNetworkAvailable(false));
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + closedPort);
            Assert.False(NetworkStatus.IsNetworkAvailable(false));
        }
        finally
        {
            // The default proxy is process-wide, so it is put back for the tests that run after.
            WebRequest.DefaultWebProxy = systemProxy;
        }
    }
}
}
