/*
 * Holds one OneDrive item's id, name, folder flag and lowercase SHA-1 checksum. Files built with a
 * root name also get a backslash path relative to that root.
 */
using System;
using Microsoft.Graph;

namespace FLMManaged
{
public class OneDriveFile
{
    public string id;
    public string name;
    public bool isDir;
    public string checksum;
    public string path;

    public OneDriveFile(DriveItem f, string rootName) : this(f)
    {
        this.path = f.ParentReference.Path;
        this.path += @"\";
        this.path += this.name;
        if (this.isDir)
        {
            this.path += @"\";
        }

        // Everything up to and including rootName is cut off. For example, parent path
        // "/drive/root:/Apps/Beat/Sub" with name "a.flm" and root "Beat" becomes "\Sub\a.flm".
        int index = this.path.IndexOf(rootName);
        if (index == -1)
        {
            throw new Exception("Invalid path");
        }
        this.path = this.path.Substring(index + rootName.Length);
        this.path = this.path.Replace("/", @"\");
    }

    public OneDriveFile(DriveItem f)
    {
        id = f.Id;
        name = f.Name;
        isDir = f.Folder != null;
        if (!isDir)
        {
            // Only files carry hashes, so folders keep a null checksum.
            checksum = f.File.Hashes.Sha1Hash.ToLower();
        }
    }
}
}
