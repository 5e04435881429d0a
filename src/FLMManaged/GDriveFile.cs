/*
 * Copies one Drive API file's metadata into plain public fields. The constructor requires the
 * response to include every field it reads.
 */
using System.Linq;
using Google.Apis.Drive.v3.Data;

namespace FLMManaged {
public class GDriveFile
{
    public string id;
    public string name;
    public string mimeType;
    public string checksum;
    public bool deleted;
    public string[] parents;

    public GDriveFile(Google.Apis.Drive.v3.Data.File f)
    {
        id = f.Id;
        name = f.Name;
        mimeType = f.MimeType;
        // Checksum stays null when Drive reports none, as it does for folders.
        if (f.Md5Checksum != null)
        {
            checksum = f.Md5Checksum;
        }
        // Value throws if Trashed is missing from the response, and ToArray throws if Parents is
        // missing.
        deleted = f.Trashed.Value;
        parents = f.Parents.ToArray();
    }
}
}
