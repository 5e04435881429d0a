/*
 * Gives synchronous access, through Microsoft Graph, to the signed-in user's OneDrive app folder,
 * returning null or false on failure. MSAL keeps the account in a token cache persisted under the
 * settings folder. SignIn and LoadAuth set the token, email and isSignedIn asynchronously. Every
 * public file operation first calls RefreshAuth to renew the token silently, and the Graph client
 * reads that token through AuthenticateRequest on each request. Caught exception messages are
 * queued by SaveError under a lock and drained by GetLogErrors and GetUserErrors.
 */
using System;
using System.Threading.Tasks;

using System.Net.Http.Headers;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Newtonsoft.Json;

using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions;
using Microsoft.Identity.Client.Extensions.Msal;
using Microsoft.Graph;
using System.Net.Http;

namespace FLMManaged
{
public class OneDriveProxyNET
{
    /// <summary>
    /// AppFolder access confines file operations to this app's own folder in the user's drive. The
    /// same scopes are used for both interactive and silent token requests.
    /// </summary>
    private string[] scopes = new string[] { "email", "User.Read", "Files.ReadWrite.AppFolder" };
    private const string clientId = "YOUR_ONEDRIVE_CLIENT_ID";

    private IPublicClientApplication auth;
    private MsalCacheHelper tokenCache;
    private bool isSignedIn;
    /// <summary>
    /// Bearer token that AuthenticateRequest attaches to every Graph request. RefreshAuth replaces
    /// it before each file operation.
    /// </summary>
    private string token;
    private GraphServiceClient service;
    private const string fields = "id,name,parentReference,folder,file";
    private string email;
    /// <summary>
    /// Name of the app root folder, fetched again by GetRootName for each full listing and used to
    /// cut item paths down to root-relative form.
    /// </summary>
    private string rootName;

    /// <summary>
    /// Queued error messages, guarded by lock(this) and emptied when read.
    /// </summary>
    private IList<string> errorsForLog;
    private IList<string> errorsForUser;

    public OneDriveProxyNET(string settingsPath)
    {
        errorsForLog = new List<string>();
        errorsForUser = new List<string>();

        auth = PublicClientApplicationBuilder
            .Create(clientId)
            .WithRedirectUri("https://login.microsoftonline.com/common/oauth2/nativeclient")
            .WithAuthority(AzureCloudInstance.AzurePublic, "common", true)
            .Build();

        var cachePath = Path.Combine(settingsPath, "OneDrive");

        // The token cache is attached before the constructor returns, so that LoadAuth finds the
        // stored account.
        MsalCacheHelper.CreateAsync(
                new StorageCreationPropertiesBuilder("msal_token_cache", cachePath, clientId).WithLinuxUnprotectedFile().Build()).ContinueWith(
                    cache =>
                    {
                        tokenCache = cache.Result;
                        tokenCache.RegisterCache(auth.UserTokenCache);
                    }).Wait();

        // The provider delegate runs for every request, so a new token takes effect without
        // rebuilding the client.
        this.service = new GraphServiceClient(
            new DelegateAuthenticationProvider(this.AuthenticateRequest), null);
    }

    private Task AuthenticateRequest(HttpRequestMessage request)
    {
        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", this.token);
        return Task.FromResult(0);
    }

    public void SignIn()
    {
        // Opens the interactive prompt and returns immediately. State is set only in the
        // continuation and only for a non-empty token, so callers must poll IsSignedIn.
        auth.AcquireTokenInteractive(scopes).ExecuteAsync().ContinueWith(delegate(Task<AuthenticationResult> result)
        {
            if (result.Result.AccessToken == null || result.Result.AccessToken.Length == 0)
            {
                return;
            }

            this.isSignedIn = true;
            this.token = result.Result.AccessToken;
            this.email = result.Result.Account.Username;
        });
    }

    public void SignOut()
    {
        this.isSignedIn = false;

        // isSignedIn is cleared at once, but the first cached account is removed asynchronously.
        // Clearing tokenCache empties the persisted store, so later silent requests find no
        // account.
        auth.GetAccountsAsync().ContinueWith(accounts =>
        {
          var account = accounts.Result.FirstOrDefault();
          auth.RemoveAsync(account);
        });

        tokenCache.Clear();
    }

    /// <summary>
    /// Blocks while it takes the first cached account and requests a fresh token without a prompt.
    /// If no account is cached or the request fails, the catch marks the proxy signed out. Each
    /// public file operation calls this first and returns null or false when it fails.
    /// </summary>
    private bool RefreshAuth()
    {
        try
        {
            var accountTask = auth.GetAccountsAsync();
            accountTask.Wait();

            var account = accountTask.Result.FirstOrDefault();

            var resultTask = auth.AcquireTokenSilent(scopes, account).ExecuteAsync();
            resultTask.Wait();

            this.token = resultTask.Result.AccessToken;
            return true;
        }
        catch (Exception)
        {
            this.isSignedIn = false;
            return false;
        }
    }

    public void LoadAuth()
    {
        // Restores a session from the persisted cache without a prompt. It runs asynchronously and
        // leaves the state unchanged when no account or token is found.
        auth.GetAccountsAsync().ContinueWith(delegate (Task<System.Collections.Generic.IEnumerable<IAccount>> accounts)
        {
            try
            {
                auth.AcquireTokenSilent(scopes, accounts.Result.FirstOrDefault()).ExecuteAsync().ContinueWith(
                delegate (Task<AuthenticationResult> result)
                {
                    if (result.Result.AccessToken == null || result.Result.AccessToken.Length == 0)
                    {
                        return;
                    }

                    this.isSignedIn = true;
                    this.token = result.Result.AccessToken;
                    this.email = result.Result.Account.Username;
                });
            }
            catch (System.Exception)
            {
            }
        });
    }

    public bool IsSignedIn()
    {
        return this.isSignedIn;
    }

    public String GetEmail()
    {
        // Returns an empty string rather than null until a sign-in has supplied an email.
        if (this.email != null)
        {
            return this.email;
        }
        return "";
    }

    private void GetRootName()
    {
        try
        {
            // Asks only for the name of the special app root folder. On failure rootName becomes
            // null, which GetFiles treats as an error.
            this.rootName = this.service.Me.Drive.Special.AppRoot.Request().Select("name").GetAsync().Result.Name;
        }
        catch (System.Exception e)
        {
            this.rootName = null;
            SaveError(e.Message);
        }
    }

    public OneDriveFile[] GetFiles(string query)
    {
        if (!RefreshAuth())
        {
            return null;
        }

        // A non-empty query is taken as an item id, and only that item's direct children are
        // listed, without paths. Otherwise the whole app folder is enumerated with delta.
        if (query != null && query.Length > 0)
        {
            return GetChildren(query);
        }

        GetRootName();
        if (this.rootName == null)
        {
            return null;
        }

        var files = new List<OneDriveFile>();
        try
        {
            var delta = this.service.Me.Drive.Special.AppRoot.Delta().Request().Select(fields);
            // Delta pages are followed through NextPageRequest until it is null. Any item whose
            // parent path lacks rootName makes OneDriveFile throw, and the whole listing then
            // returns null.
            while (delta != null)
            {
                var result = delta.GetAsync().Result;
                foreach (var r in result.CurrentPage)
                {
                    files.Add(new OneDriveFile(r, this.rootName));
                }
                delta = result.NextPageRequest;
            }
            return files.ToArray();
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    private OneDriveFile[] GetChildren(string parent)
    {
        var files = new List<OneDriveFile>();
        try
        {
            // Same paging as the delta loop, but the items are built without paths.
            var children = this.service.Me.Drive.Items[parent].Children.Request().Select(fields);
            while (children != null)
            {
                var result = children.GetAsync().Result;
                foreach (var r in result.CurrentPage)
                {
                    files.Add(new OneDriveFile(r));
                }
                children = result.NextPageRequest;
            }
            return files.ToArray();
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    public OneDriveFile CreateDir(string name, string parentId)
    {
        if (!RefreshAuth()) {
            return null;
        }

        var driveItem = new DriveItem();
        driveItem.Name = name;
        // Setting Folder is what makes Graph create a folder rather than a file.
        driveItem.Folder = new Folder();

        try
        {
            return new OneDriveFile(this.service.Me.Drive.Items[parentId].Children.Request().AddAsync(driveItem).Result);
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    private OneDriveFile UploadFile(UploadSession uploadSession, string localPath)
    {
        try
        {
            using (var fileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
            {
                // A negative maximum chunk size makes the provider use its default chunk size.
                // UploadAsync(1) allows one try per chunk, and its result is the finished
                // DriveItem.
                var fileUploadTask = new ChunkedUploadProvider(uploadSession, this.service, fileStream, -1);
                var uploadResult = fileUploadTask.UploadAsync(1).Result;

                return new OneDriveFile(uploadResult);
            }
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    public OneDriveFile UploadFile(string name, string parentId, string localPath)
    {
        if (!RefreshAuth()) {
            return null;
        }

        // The name is percent-encoded for the item path, so it stays one path segment under
        // parentId. For example, "my beat.flm" becomes "my%20beat.flm" and a slash becomes %2F.
        string filepath = Uri.EscapeDataString(name);
        try
        {
            // The upload session is addressed by parent id plus name, and the private overload
            // streams the local file into it.
            var uploadSession = this.service.Me.Drive.Items[parentId].ItemWithPath(filepath).CreateUploadSession().Request().PostAsync().Result;
            return UploadFile(uploadSession, localPath);
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    public OneDriveFile UpdateFile(string id, string localPath)
    {
        if (!RefreshAuth()) {
            return null;
        }

        try
        {
            // A session on an existing item id replaces that item's content while keeping the item
            // itself.
            var uploadSession = this.service.Me.Drive.Items[id].CreateUploadSession().Request().PostAsync().Result;
            return UploadFile(uploadSession, localPath);
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return null;
    }

    public bool DownloadFile(string id, string localPath)
    {
        if (!RefreshAuth()) {
            return false;
        }

        try
        {
            // The local file is created or truncated first, then the content stream is copied into
            // it in 4096-byte blocks. If the copy fails, whatever was written stays on disk.
            using (var fileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write))
            {
                using var stream = this.service.Me.Drive.Items[id].Content.Request().GetAsync().Result;
                byte[] buffer = new byte[4096];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, count);
                }
                return true;
            }
        }
        catch (System.Exception e)
        { 
            SaveError(e.Message);
        }
        return false;
    }

    public bool Delete(string id, bool trash)
    {
        if (!RefreshAuth()) {
            return false;
        }

        try
        {
            // Blocks until Graph finishes the delete. Any failure is logged and gives false.
            this.service.Me.Drive.Items[id].Request().DeleteAsync().Wait();
            return true;
        }
        catch (System.Exception e)
        {
            SaveError(e.Message);
        }
        return false;
    }

    /// <summary>
    /// Each call in this class passes only a message, so errors go to the log list. Passing
    /// showUser as true would route a message to the user list instead.
    /// </summary>
    private void SaveError(string msg, bool showUser = false)
    {
        lock (this)
        {
            if (showUser)
            {
                errorsForUser.Add(msg);
            }
            else
            {
                errorsForLog.Add(msg);
            }
        }
    }

    /// <summary>
    /// Copies and empties the queue in one locked step, so a message recorded concurrently is
    /// neither lost nor returned twice.
    /// </summary>
    public string[] GetLogErrors()
    {
        string[] ret;
        lock (this)
        {
            ret = errorsForLog.ToArray();
            errorsForLog.Clear();
        }
        return ret;
    }

    public string[] GetUserErrors()
    {
        string[] ret;
        lock (this)
        {
            ret = errorsForUser.ToArray();
            errorsForUser.Clear();
        }
        return ret;
    }
}
}
