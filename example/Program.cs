// Does the app's part with both services and prints each result as it comes.
// Usage: dotnet run --project example -- <settingsFolder> <localFile>
using System;
using System.IO;
using System.Threading;
using FLMManaged;

var settings = args[0];
var local = args[1];
var name = Path.GetFileName(local);

// A null result is printed as the word null, so a call that fails still gives a line.
void Show(string step, object result) => Console.WriteLine($"{step}: {result ?? "null"}");
string G(GDriveFile f) => f == null ? null : $"{f.name} id={f.id} md5={f.checksum} trashed={f.deleted}";
string O(OneDriveFile f) => f == null ? null : $"{f.path ?? f.name} id={f.id} sha1={f.checksum}";
// Sleeps up to 100 times, 100 ms apart, about ten seconds, then goes on without failing, so a
// sign-in that never finishes shows up only in the results that follow.
void WaitFor(Func<bool> done)
{
    for (var i = 0; i < 100 && !done(); i++)
    {
        Thread.Sleep(100);
    }
}

Show("NetworkStatus.IsNetworkAvailable", NetworkStatus.IsNetworkAvailable(false));

// Google Drive signs in from the stored token when it is constructed.
var gdrive = new GDriveProxyNET(settings);
WaitFor(() => gdrive.GetEmail() != null);
Show("Google Drive email", gdrive.GetEmail());
var gdir = gdrive.CreateDir("Songs", "root");
Show("CreateDir", G(gdir));
var gfile = gdrive.UploadFile(name, gdir.id, local);
Show("UploadFile", G(gfile));
// The argument is a Drive query: this one keeps the files whose parents include the new folder.
foreach (var f in gdrive.GetFiles($"'{gdir.id}' in parents"))
{
    Show("GetFiles", G(f));
}
Show("UpdateFile", G(gdrive.UpdateFile(gfile.id, local)));
Show("DownloadFile", gdrive.DownloadFile(gfile.id, Path.Combine(settings, "gdrive-" + name)));
Show("Delete to the trash", gdrive.Delete(gfile.id, true));
// After the first call the file is only trashed, so the same id can still be removed for good.
Show("Delete for good", gdrive.Delete(gfile.id, false));

// OneDrive signs in from its token cache through LoadAuth.
var onedrive = new OneDriveProxyNET(settings);
onedrive.LoadAuth();
WaitFor(onedrive.IsSignedIn);
Show("OneDrive email", onedrive.GetEmail());
// An empty argument lists the whole app folder with paths, and the folder itself is the entry
// whose path is a lone backslash.
var appFolder = Array.Find(onedrive.GetFiles(""), f => f.path == @"\");
Show("App folder", O(appFolder));
var odir = onedrive.CreateDir("Songs", appFolder.id);
Show("CreateDir", O(odir));
var ofile = onedrive.UploadFile(name, odir.id, local);
Show("UploadFile", O(ofile));
foreach (var f in onedrive.GetFiles(""))
{
    Show("GetFiles", O(f));
}
Show("UpdateFile", O(onedrive.UpdateFile(ofile.id, local)));
Show("DownloadFile", onedrive.DownloadFile(ofile.id, Path.Combine(settings, "onedrive-" + name)));
Show("Delete", onedrive.Delete(ofile.id, false));
Show("GetLogErrors", string.Join("; ", onedrive.GetLogErrors()));
