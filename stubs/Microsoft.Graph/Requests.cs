// Stand-in for the Microsoft Graph client's request builders and requests. Each one does its work
// on the local drive folder of GraphServiceClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
/// <summary>
/// One item, by id. From ItemWithPath it is a file that is yet to be uploaded under parentId.
/// </summary>
public class DriveItemRequestBuilder
{
    private readonly GraphServiceClient client;
    private readonly string id;
    private readonly string parentId;

    internal DriveItemRequestBuilder(GraphServiceClient client, string id, string parentId = null)
    {
        this.client = client;
        this.id = id;
        this.parentId = parentId;
    }

    public DriveItemRequestBuilder Request() => this;

    // Every field is always given.
    public DriveItemRequestBuilder Select(string fields) => this;

    public Task<DriveItem> GetAsync() => Task.Run(() =>
    {
        client.Authenticate();
        return client.Item(id);
    });

    /// <summary>
    /// The item is erased at once, a folder with all it holds, whereas the Graph service moves a
    /// deleted item to the recycle bin.
    /// </summary>
    public Task DeleteAsync() => Task.Run(() =>
    {
        client.Authenticate();
        var full = client.FullPath(id);
        if (Directory.Exists(full))
        {
            Directory.Delete(full, true);
        }
        else
        {
            System.IO.File.Delete(full);
        }
    });

    /// <summary>
    /// The item itself first, so that the caller learns its id, then every item below it.
    /// </summary>
    public DriveItemsRequest Delta() =>
        new DriveItemsRequest(client, id, () => client.Below(id, true).Prepend(client.Item(id)).ToArray());

    public DriveItemsRequest Children => new DriveItemsRequest(client, id, () => client.Below(id, false));

    public DriveItemRequestBuilder ItemWithPath(string path) =>
        new DriveItemRequestBuilder(client, id + "/" + Uri.UnescapeDataString(path), id);

    public UploadSessionRequest CreateUploadSession() => new UploadSessionRequest(client, id, parentId ?? id);

    public ContentRequest Content => new ContentRequest(client, id);
}

/// <summary>
/// A listing, given in pages of PageSize items.
/// </summary>
public class DriveItemsRequest
{
    private readonly GraphServiceClient client;
    private readonly string parentId;
    private readonly Func<DriveItem[]> items;
    private readonly int skip;

    internal DriveItemsRequest(GraphServiceClient client, string parentId, Func<DriveItem[]> items, int skip = 0)
    {
        this.client = client;
        this.parentId = parentId;
        this.items = items;
        this.skip = skip;
    }

    public DriveItemsRequest Request() => this;

    public DriveItemsRequest Select(string fields) => this;

    public Task<DriveItemsPage> GetAsync() => Task.Run(() =>
    {
        client.Authenticate();
        var all = items();
        // Pages here hold two items, fewer than the service puts in one.
        var next = skip + GraphServiceClient.PageSize;
        return new DriveItemsPage
        {
            CurrentPage = all.Skip(skip).Take(GraphServiceClient.PageSize).ToList(),
            NextPageRequest = next < all.Length ? new DriveItemsRequest(client, parentId, () => all, next) : null,
        };
    });

    public Task<DriveItem> AddAsync(DriveItem driveItem) => Task.Run(() =>
    {
        client.Authenticate();
        var id = parentId + "/" + driveItem.Name;
        var full = Path.Combine(client.FullPath(parentId), driveItem.Name);
        if (System.IO.File.Exists(full) || Directory.Exists(full))
        {
            throw new Exception("nameAlreadyExists: An item with this name already exists: " + id);
        }
        if (driveItem.Folder != null)
        {
            Directory.CreateDirectory(full);
        }
        else
        {
            System.IO.File.Create(full).Dispose();
        }
        return client.Item(id);
    });
}

public class UploadSessionRequest
{
    private readonly GraphServiceClient client;
    private readonly string id;
    private readonly string existingId;

    internal UploadSessionRequest(GraphServiceClient client, string id, string existingId)
    {
        this.client = client;
        this.id = id;
        this.existingId = existingId;
    }

    public UploadSessionRequest Request() => this;

    public Task<UploadSession> PostAsync() => Task.Run(() =>
    {
        client.Authenticate();
        client.FullPath(existingId);
        return new UploadSession { UploadUrl = id };
    });
}

public class ContentRequest
{
    private readonly GraphServiceClient client;
    private readonly string id;

    internal ContentRequest(GraphServiceClient client, string id)
    {
        this.client = client;
        this.id = id;
    }

    public ContentRequest Request() => this;

    public Task<Stream> GetAsync() => Task.Run(() =>
    {
        client.Authenticate();
        return (Stream)new MemoryStream(System.IO.File.ReadAllBytes(client.FullPath(id)));
    });
}

/// <summary>
/// Sends the stream in chunks, each tried up to maxTries times. The item's content is replaced
/// only when the last chunk has arrived.
/// </summary>
public class ChunkedUploadProvider
{
    private const int DefaultMaxChunkSize = 5 * 1024 * 1024;

    private readonly UploadSession session;
    private readonly GraphServiceClient client;
    private readonly Stream stream;
    private readonly int maxChunkSize;

    public ChunkedUploadProvider(UploadSession session, GraphServiceClient client, Stream stream, int maxChunkSize)
    {
        this.session = session;
        this.client = client;
        this.stream = stream;
        // Any chunk size is taken here, while the Graph client's provider refuses one that is not
        // a multiple of 320 KiB.
        this.maxChunkSize = maxChunkSize > 0 ? maxChunkSize : DefaultMaxChunkSize;
    }

    public Task<DriveItem> UploadAsync(int maxTries) => Task.Run(() =>
    {
        var received = new MemoryStream();
        var chunk = new byte[maxChunkSize];
        int count;
        // Chunks are only copied into memory; the Graph client's provider sends each one to the
        // session's upload URL, and a retry repeats that request.
        while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            for (var tries = 1; ; tries++)
            {
                try
                {
                    client.Authenticate();
                    received.Write(chunk, 0, count);
                    break;
                }
                catch (Exception) when (tries < maxTries)
                {
                }
            }
        }
        System.IO.File.WriteAllBytes(Path.Combine(client.root, session.UploadUrl), received.ToArray());
        return client.Item(session.UploadUrl);
    });
}

public class DriveItemsPage
{
    public IList<DriveItem> CurrentPage { get; set; }
    public DriveItemsRequest NextPageRequest { get; set; }
}
}
