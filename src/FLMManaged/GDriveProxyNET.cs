/*
 * Wraps the Google Drive v3 API behind blocking calls that return null or false when anything
 * throws. SignIn runs the OAuth flow with a token store under the settings folder. Then, in
 * continuations, it creates the DriveService and looks up the account email. The constructor does
 * this automatically when a stored token file already exists. Every file operation uses the shared
 * service field, so each one falls into its catch until sign-in has finished. Results are turned
 * into GDriveFile objects using the same field list every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.IO;
using System.Threading;
using System.Net.Http;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Util.Store;
using Google.Apis.Services;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Download;
using Google.Apis.Auth.OAuth2.Responses;

namespace FLMManaged
{
    using File = Google.Apis.Drive.v3.Data.File;

public class GDriveProxyNET {
    private const string kClientID = "YOUR_GOOGLE_CLIENT_ID";
    private const string kClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";

    /// <summary>
    /// Metadata fields requested for every file. GDriveFile reads each of them, and its constructor
    /// fails if trashed or parents come back absent.
    /// </summary>
    private const string kFields = "id, name, mimeType, parents, md5Checksum, trashed";

    private DriveService service;
    private string email;
    private string authTokenPath;

    public GDriveProxyNET(string settingsPath)
    {
        // Token files live in a GDrive subfolder of the settings path, and SignIn and SignOut use
        // this same folder.
        authTokenPath = Path.Combine(settingsPath, "GDrive");
        try
        {
            var di = new DirectoryInfo(authTokenPath);
            // A stored token response file means an earlier sign-in happened, so sign-in is
            // resumed. If the folder does not exist, GetFiles throws and the catch leaves the
            // proxy signed out.
            var files = di.GetFiles("Google.Apis.Auth.OAuth2.Responses.TokenResponse*");
            if (files.Length > 0)
            {
                SignIn();
            }
        }
        catch
        {
        }
    }

    public void SignIn()
    {
        try
        {
            var clientSecret = new ClientSecrets
            {
                ClientId = kClientID,
                ClientSecret = kClientSecret
            };

            // The email scope lets the Userinfo call below return the address. DriveFile limits
            // Drive access to files this app creates or opens.
            string[] scopes = { "email", DriveService.Scope.DriveFile };
            // AuthorizeAsync returns at once and the service and email are assigned later in
            // continuations. For a while after SignIn returns, IsSignedIn can still be false and
            // GetEmail still null.
            GoogleWebAuthorizationBroker.AuthorizeAsync(
                clientSecret,
                scopes,
                System.Environment.UserName,
                CancellationToken.None,
                new FileDataStore(authTokenPath, true)).ContinueWith(credential =>
            {
                var serviceInitializer = new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential.Result,
                    ApplicationName = "FL Studio Mobile",
                    BaseUri = System.Environment.GetEnvironmentVariable("GDRIVE_BASE_URI"),
                };

                this.service = new DriveService(serviceInitializer);
                // Both clients are built from the same initializer, and each gets a 15-second HTTP
                // timeout.
                this.service.HttpClient.Timeout = new TimeSpan(0, 0, 15);

                var oauthService = new Google.Apis.Oauth2.v2.Oauth2Service(serviceInitializer);
                oauthService.HttpClient.Timeout = new TimeSpan(0, 0, 15);
                oauthService.Userinfo.Get().ExecuteAsync().ContinueWith(userinfoplus =>
                {
                    email = userinfoplus.Result.Email;
                });
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deleting the stored token files stops the constructor from resuming sign-in next time.
    /// Clearing service makes IsSignedIn false and makes later file calls fail into their catches.
    /// </summary>
    public void SignOut()
    {
        var di = new DirectoryInfo(authTokenPath);
        var files = di.GetFiles("Google.Apis.Auth.OAuth2.Responses.TokenResponse*");
        foreach (var f in files)
        {
            f.Delete();
        }
        this.service = null;
    }

    public bool IsSignedIn()
    {
        return this.service != null;
    }

    public string GetEmail()
    {
        return this.email;
    }

    public GDriveFile[] GetFiles(string query)
    {
        var files = new List<GDriveFile>();
        try
        {
            String pageToken = null;
            // Pages are fetched until the response carries no nextPageToken, which is why that
            // field is requested next to files(...). A failure on any page discards earlier pages
            // and returns null, while a query with no matches returns an empty array.
            do
            {
                var request = this.service.Files.List();
                request.Fields = "nextPageToken, files(" + kFields + ")";
                // A null or empty query lists every file visible to the app, with no filter.
                if (query != null && query.Length > 0)
                {
                    request.Q = query;
                }
                request.PageToken = pageToken;

                var result = request.Execute();
                foreach (var f in result.Files)
                {
                    files.Add(new GDriveFile(f));
                }
                pageToken = result.NextPageToken;
            } while (pageToken != null);
            return files.ToArray();
        }
        catch
        {
        }
        return null;
    }

    public GDriveFile CreateDir(string name, string parentId)
    {
        try
        {
            var body = new File();
            body.Name = name;
            body.Parents = new List<string> { parentId };
            // This MIME type is what makes Drive create a folder instead of an empty file.
            body.MimeType = "application/vnd.google-apps.folder";

            var request = this.service.Files.Create(body);
            request.Fields = kFields;
            return new GDriveFile(request.Execute());
        }
        catch
        {
        }
        return null;
    }

    public GDriveFile UploadFile(string name, string parentId, string localPath)
    {
        try
        {
            var body = new File();
            body.Name = name;
            body.Parents = new List<string> { parentId };

            // The whole local file is read into memory and sent as untyped binary content. A
            // missing local file throws into the catch.
            var stream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(localPath));
            var request = this.service.Files.Create(body, stream, "application/octet-stream");
            request.Fields = kFields;
            // Upload runs synchronously, and ResponseBody then holds the new file's metadata,
            // limited to kFields.
            request.Upload();
            return new GDriveFile(request.ResponseBody);
        }
        catch
        {
        }
        return null;
    }

    public GDriveFile UpdateFile(string id, string localPath)
    {
        try
        {
            // An empty metadata body leaves the name and parents unchanged, so only the existing
            // file's content is replaced.
            var body = new File();

            var stream = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(localPath));
            var request = this.service.Files.Update(body, id, stream, "application/octet-stream");
            request.Fields = kFields;
            request.Upload();
            return new GDriveFile(request.ResponseBody);
        }
        catch
        {
        }
        return null;
    }

    public bool DownloadFile(string id, string localPath)
    {
        try
        {
            // Passing this request to DownloadWithStatus fetches the file's content rather than
            // its metadata.
            var request = this.service.Files.Get(id);
            request.Fields = kFields;

            // FileMode.Create creates or truncates the local file before the transfer. True comes
            // back only when the download status is Completed.
            using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                return request.DownloadWithStatus(fileStream).Status == DownloadStatus.Completed;
            }
        }
        catch
        {
        }
        return false;
    }

    public bool Delete(string id, bool trash)
    {
        try
        {
            // Trashing is an update of the Trashed flag, so the file can still be recovered. The
            // else branch deletes it permanently.
            if (trash)
            {
                var ff = new File();
                ff.Trashed = true;

                var request = this.service.Files.Update(ff, id);
                request.Fields = kFields;
                request.Execute();
            }
            else
            {
                this.service.Files.Delete(id).Execute();
            }
            return true;
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// This proxy records no errors, so both error getters always return empty arrays.
    /// </summary>
    public string[] GetLogErrors()
    {
        return new string[0];
    }

    public string[] GetUserErrors()
    {
        return new string[0];
    }
}

}
