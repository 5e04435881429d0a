// Stand-in for the Microsoft Graph client's models of a drive item.
namespace Microsoft.Graph
{
public class DriveItem
{
    public string Id { get; set; }
    public string Name { get; set; }
    public Folder Folder { get; set; }
    public File File { get; set; }
    public ItemReference ParentReference { get; set; }
}

public class Folder
{
}

public class File
{
    public Hashes Hashes { get; set; }
}

public class Hashes
{
    // Upper-case hex, as the service gives it.
    public string Sha1Hash { get; set; }
}

public class ItemReference
{
    // E.g. "/drive/root:/Apps/Music".
    public string Path { get; set; }
}

public class UploadSession
{
    // Here the id of the item that the session writes.
    public string UploadUrl { get; set; }
}
}
