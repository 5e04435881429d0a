// Stand-in for the Microsoft Graph client (1.x-3.x API) and the OneDrive service behind it.
// The signed-in user's drive is a local folder: ONEDRIVE_STANDIN_ROOT, else a folder under the
// temp folder. An item's id is its path relative to that folder.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
public interface IAuthenticationProvider
{
    Task AuthenticateRequestAsync(HttpRequestMessage request);
}

public class DelegateAuthenticationProvider : IAuthenticationProvider
{
    private readonly Func<HttpRequestMessage, Task> authenticate;

    public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate)
    {
        this.authenticate = authenticate;
    }

    public Task AuthenticateRequestAsync(HttpRequestMessage request)
    {
        return authenticate(request);
    }
}

public class GraphServiceClient
{
    internal const string AppFolder = "Apps/Music";
    internal const int PageSize = 2;

    private readonly IAuthenticationProvider authProvider;
    internal readonly string root;

    public GraphServiceClient(IAuthenticationProvider authProvider, object httpProvider)
    {
        this.authProvider = authProvider;
        root = Environment.GetEnvironmentVariable("ONEDRIVE_STANDIN_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "OneDriveStandIn");
    }

    // The signed-in user and their one drive.
    public GraphServiceClient Me => this;
    public DriveRequestBuilder Drive => new DriveRequestBuilder(this);

    /// <summary>
    /// Every request first goes through the authentication provider; without a bearer token it
    /// fails, as the service would.
    /// </summary>
    internal void Authenticate()
    {
        var request = new HttpRequestMessage();
        authProvider.AuthenticateRequestAsync(request).Wait();
        if (string.IsNullOrEmpty(request.Headers.Authorization?.Parameter))
        {
            throw new Exception("InvalidAuthenticationToken: Access token is empty.");
        }
    }

    internal string FullPath(string id)
    {
        var full = Path.Combine(root, id);
        if (!System.IO.File.Exists(full) && !Directory.Exists(full))
        {
            throw new Exception("itemNotFound: The resource could not be found: " + id);
        }
        return full;
    }

    internal DriveItem Item(string id)
    {
        var full = FullPath(id);
        var parent = Path.GetDirectoryName(id).Replace('\\', '/');
        var item = new DriveItem
        {
            Id = id,
            Name = Path.GetFileName(id),
            ParentReference = new ItemReference { Path = "/drive/root:" + (parent.Length > 0 ? "/" + parent : "") },
        };
        if (Directory.Exists(full))
        {
            item.Folder = new Folder();
        }
        else
        {
            var sha1 = Convert.ToHexString(SHA1.HashData(System.IO.File.ReadAllBytes(full)));
            item.File = new File { Hashes = new Hashes { Sha1Hash = sha1 } };
        }
        return item;
    }

    internal DriveItem[] Below(string id, bool recursive)
    {
        var option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        return Directory.GetFileSystemEntries(FullPath(id), "*", option)
            .Select(p => Item(Path.GetRelativePath(root, p).Replace('\\', '/'))).ToArray();
    }
}

public class DriveRequestBuilder
{
    private readonly GraphServiceClient client;

    internal DriveRequestBuilder(GraphServiceClient client)
    {
        this.client = client;
    }

    public DriveRequestBuilder Special => this;
    public DriveRequestBuilder Items => this;
    public DriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(client, id);

    /// <summary>
    /// The app folder, made when first used.
    /// </summary>
    public DriveItemRequestBuilder AppRoot
    {
        get
        {
            Directory.CreateDirectory(Path.Combine(client.root, GraphServiceClient.AppFolder));
            return this[GraphServiceClient.AppFolder];
        }
    }
}
}
