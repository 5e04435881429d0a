using System;
using System.IO;
using System.Linq;
using System.Threading;
using CloudStandIn;
using FLMManaged;
using DriveItem = Microsoft.Graph.DriveItem;
using Folder = Microsoft.Graph.Folder;
using ItemReference = Microsoft.Graph.ItemReference;
using Xunit;

// The stand-ins are set through process-wide environment variables and proxy settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FLMManaged.Tests
{
public class OneDriveTests
{
    private readonly string settings = Directory.CreateTempSubdirectory().FullName;

    public OneDriveTests()
    {
        Environment.SetEnvironmentVariable("ONEDRIVE_STANDIN_ROOT", Directory.CreateTempSubdirectory().FullName);
    }

    // Sign-in completes asynchronously, so state is polled.
    internal static void WaitFor(Func<bool> done)
    {
        // Polls up to 100 times, 100 ms apart, about ten seconds, then asserts once more, so a
        // condition that never holds fails the test instead of passing quietly.
        for (var i = 0; i < 100 && !done(); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(done());
    }

    private OneDriveProxyNET SignedIn()
    {
        SignInStandIn.WriteMicrosoft(settings);
        var proxy = new OneDriveProxyNET(settings);
        proxy.LoadAuth();
        WaitFor(proxy.IsSignedIn);
        return proxy;
    }

    internal static string LocalFile(string folder, string content)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString());
        File.WriteAllText(path, content);
        return path;
    }

    private static string Sha1(string content)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(content))).ToLower();
    }

    [Fact]
    public void LoadAuthSignsInFromTheStoredCache()
    {
        var proxy = SignedIn();
        Assert.Equal(SignInStandIn.Email, proxy.GetEmail());
    }

    [Fact]
    public void UploadedFilesAreListedWithPathsAndAsChildren()
    {
        var proxy = SignedIn();
        var appFolder = proxy.GetFiles("").Single(f => f.path == @"\");
        var songs = proxy.CreateDir("Songs", appFolder.id);
        var a = proxy.UploadFile("a b.flm", songs.id, LocalFile(settings, "a"));
        proxy.UploadFile("c.flm", songs.id, LocalFile(settings, "c"));

        Assert.True(songs.isDir);
        Assert.Equal(Sha1("a"), a.checksum);
        var all = proxy.GetFiles("");
        // Paths are relative to the app folder and use backslashes, and a folder's path ends in
        // one, so the app folder itself is a lone backslash.
        Assert.Equal(new[] { @"\", @"\Songs\", @"\Songs\a b.flm", @"\Songs\c.flm" }, all.Select(f => f.path).OrderBy(p => p));
        var children = proxy.GetFiles(songs.id);
        Assert.Equal(new[] { "a b.flm", "c.flm" }, children.Select(f => f.name).OrderBy(n => n));
        Assert.All(children, f => Assert.Null(f.path));
    }

    [Fact]
    public void UpdateDownloadAndDeleteWorkOnTheSameId()
    {
        var proxy = SignedIn();
        var appFolder = proxy.GetFiles("").Single(f => f.path == @"\");
        var file = proxy.UploadFile("a.flm", appFolder.id, LocalFile(settings, "old"));

        var updated = proxy.UpdateFile(file.id, LocalFile(settings, "new"));
        Assert.Equal(file.id, updated.id);
        Assert.Equal(Sha1("new"), updated.checksum);

        var downloaded = Path.Combine(settings, "downloaded");
        Assert.True(proxy.DownloadFile(file.id, downloaded));
        Assert.Equal("new", File.ReadAllText(downloaded));

        Assert.True(proxy.Delete(file.id, false));
        Assert.DoesNotContain(proxy.GetFiles(appFolder.id), f => f.id == file.id);
    }

    [Fact]
    public void WithNoStoredSignInGetFilesGivesNull()
    {
        var proxy = new OneDriveProxyNET(settings);
        proxy.LoadAuth();
        Assert.Null(proxy.GetFiles(""));
        Assert.False(proxy.IsSignedIn());
    }

    [Fact]
    public void AnUnknownIdGivesNullAndItsMessageOnce()
    {
        var proxy = SignedIn();
        Assert.Null(proxy.GetFiles("no-such-id"));
        // Each message is given out once, so the second read comes back empty.
        Assert.Contains("no-such-id", Assert.Single(proxy.GetLogErrors()));
        Assert.Empty(proxy.GetLogErrors());
        Assert.Empty(proxy.GetUserErrors());
    }

    [Fact]
    public void UploadUpdateAndDeleteOnAnUnknownIdFailWithAMessage()
    {
        var proxy = SignedIn();
        Assert.Null(proxy.UploadFile("a.flm", "no-such-id", LocalFile(settings, "a")));
        Assert.Null(proxy.UpdateFile("no-such-id", LocalFile(settings, "a")));
        Assert.False(proxy.Delete("no-such-id", false));
        Assert.Equal(3, proxy.GetLogErrors().Length);
    }

    [Fact]
    public void SignOutLeavesTheNextStartSignedOut()
    {
        var proxy = SignedIn();
        proxy.SignOut();
        Assert.False(proxy.IsSignedIn());

        // Sleeping before and after LoadAuth leaves time for background work, so a false
        // IsSignedIn means signed out rather than not yet signed in.
        Thread.Sleep(1000);
        var next = new OneDriveProxyNET(settings);
        next.LoadAuth();
        Thread.Sleep(1000);
        Assert.False(next.IsSignedIn());
    }

    [Fact]
    public void AParentPathWithoutTheRootNameThrows()
    {
        // The parent path lies under Other, not under the Music root passed in, so the constructor
        // must throw.
        var item = new DriveItem { Name = "a", Folder = new Folder(), ParentReference = new ItemReference { Path = "/drive/root:/Other" } };
        Assert.Throws<Exception>(() => new OneDriveFile(item, "Music"));
    }
}
}
