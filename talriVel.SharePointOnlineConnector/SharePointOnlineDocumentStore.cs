/*
 * Reads, lists, searches and uploads files in a SharePoint Online document library through
 * Microsoft Graph, signing in as an app with a client id and secret. SetCredentials must run
 * before any document call, because the authority, host and site name all come from the library
 * URL it stores. Each public operation builds a fresh Graph client and resolves the site's drive,
 * which is cached after the first call. It then normalizes the incoming path and blocks on the
 * Graph call's result. MSAL log output is passed to the optional logger set through SetLogger.
 */
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace talriVel.SharePointOnlineConnector
{
  /// <summary>
  /// Receives MSAL diagnostic messages passed on by Log; the store works without one.
  /// </summary>
  public interface ISharePointOnlineLogger
  {
    void Log(ISharePointOnlineLogLevel loglevel, string message);
  }

  /// <summary>
  /// Mirrors the four MSAL log levels that Log maps one to one; any other MSAL level arrives as
  /// Error.
  /// </summary>
  public enum ISharePointOnlineLogLevel
  {
    Verbose,
    Info,
    Warning,
    Error,
  }
  
  /// <summary>
  /// Runs the given delegate to authenticate each Graph request.
  /// </summary>
  internal class DelegateAuthenticationProvider : IAuthenticationProvider
  {
    private readonly Func<RequestInformation, Task> _authenticateRequest;

    public DelegateAuthenticationProvider(Func<RequestInformation, Task> authenticateRequest)
    {
      _authenticateRequest = authenticateRequest;
    }

    /// <summary>
    /// Ignores the extra context and cancellation token; only the request reaches the delegate,
    /// which adds the header itself.
    /// </summary>
    public Task AuthenticateRequestAsync(RequestInformation request, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
      return _authenticateRequest(request);
    }
  }

  public class SharePointOnlineDocumentStore
  {
    /// <summary>
    /// Compared against the lowercased path, so 'SharePoint:' and 'SHAREPOINT:' also match; its
    /// length is what RemoveSharePointPrefix cuts off.
    /// </summary>
    private const string _SharePointPrefixLowerCase = "sharepoint:";
    private string _dmsSharePointDocumentLibraryUrl;
    private string _dmsSharePointApplicationId;
    private string _dmsSharePointApplicationSecret;
    private string _authorityUrl;
    private ISharePointOnlineLogger _logger;
    /// <summary>
    /// Site drive resolved on first use by GetBaseDrive and reused for the life of the instance.
    /// </summary>
    private Drive _baseDrive;

    public void SetCredentials(string dmsSharePointApplicationId, string dmsSharePointApplicationSecret, string dmsSharePointDocumentLibraryUrl)
    {
      _dmsSharePointDocumentLibraryUrl = dmsSharePointDocumentLibraryUrl;
      _dmsSharePointApplicationId = dmsSharePointApplicationId;
      _dmsSharePointApplicationSecret = dmsSharePointApplicationSecret;
      // The authority is computed here, so an invalid library URL throws UriFormatException at
      // this call rather than on the first request.
      _authorityUrl = GetAuthorityUrl(dmsSharePointDocumentLibraryUrl);
    }
    public void SetLogger(ISharePointOnlineLogger logger)
    {
      _logger = logger;
    }

    private string GetAuthorityUrl(string dmsSharePointDocumentLibraryUrl)
    {
      Uri uri = new Uri(dmsSharePointDocumentLibraryUrl);
      string hostName = uri.Host.Split('.')[0];

      return $"{ConfigurationManager.AppSettings["GraphAuthorityHost"] ?? "https://login.windows.net"}/{hostName}.onmicrosoft.com";
    }

    private GraphServiceClient GetGraphClient()
    {

      // The delegate runs for every Graph request, building a new confidential client and
      // requesting an app-only token each time before adding it as a Bearer header.
      DelegateAuthenticationProvider delegatedAuthenticationProvider = new DelegateAuthenticationProvider(
            async (requestMessage) =>
            {
              // Authority validation is requested, and instance discovery stays on only for the
              // default host; setting GraphAuthorityHost turns discovery off so a non-public
              // authority host can be used.
              var cca = ConfidentialClientApplicationBuilder.Create("Vertec")
              .WithClientId(_dmsSharePointApplicationId)
              .WithClientSecret(_dmsSharePointApplicationSecret)
              .WithLogging(Log)
              .WithAuthority(_authorityUrl, true)
              .WithInstanceDiscovery(ConfigurationManager.AppSettings["GraphAuthorityHost"] == null)
              .Build();

              // The .default scope asks for all application permissions granted to this app
              // registration, the form client-credential tokens use.
              string[] scopes = new string[] { $"https://graph.microsoft.com/.default" };

              // Retrieve an access token for Microsoft Graph (graph.microsoft.com)
              var authResult = cca.AcquireTokenForClient(scopes).ExecuteAsync().Result;
              string accessToken = authResult.AccessToken;

              // Add the access token in the Authorization header of the API request.
              requestMessage.Headers.Add("Authorization", "Bearer " + authResult.AccessToken);


              return;
            });


      // GraphBaseUrl from app settings chooses the Graph endpoint; GetBaseDrive builds its site
      // URL from this same base.
      GraphServiceClient graphClient = new GraphServiceClient(new HttpClient(), delegatedAuthenticationProvider, ConfigurationManager.AppSettings["GraphBaseUrl"]);

      return graphClient;
    }

    /// <summary>
    /// Callback handed to MSAL through WithLogging; with no logger set the message is dropped, and
    /// the PII flag is not passed on.
    /// </summary>
    public void Log(Microsoft.Identity.Client.LogLevel level, string message, bool containsPii)
    {
      if (_logger != null)
      {
        ISharePointOnlineLogLevel logLevel;
        switch (level)
        {
          case Microsoft.Identity.Client.LogLevel.Verbose: logLevel = ISharePointOnlineLogLevel.Verbose; break;
          case Microsoft.Identity.Client.LogLevel.Info: logLevel = ISharePointOnlineLogLevel.Info; break;
          case Microsoft.Identity.Client.LogLevel.Warning: logLevel = ISharePointOnlineLogLevel.Warning; break;
          case Microsoft.Identity.Client.LogLevel.Error: logLevel = ISharePointOnlineLogLevel.Error; break;
          // Levels outside the four mapped ones, such as Always, are reported as Error.
          default: logLevel = ISharePointOnlineLogLevel.Error; break;
        }
        _logger.Log(logLevel, message);
      }
    }

    public string RemoveSharePointPrefix(string path)
    {
      // Case-insensitive check, so 'SharePoint:Docs' returns 'Docs'; paths without the prefix come
      // back unchanged.
      if (isCorrectDocumentStore(path))
      {
        return path.Substring(_SharePointPrefixLowerCase.Length);
      }

      return path;
    }

    public IEnumerable<SharePointDocument> EnumerateDocuments(string folder)
    {
      // Turns a path like 'sharepoint:Docs\Sub\' into 'Docs/Sub', relative to the drive root.
      folder = NormalizeFolder(folder);

      var graphClient = GetGraphClient();
      var driveItem = GetBaseDrive(graphClient);

      
      var driveItemPage = graphClient.Drives[driveItem.Id].Root.ItemWithPath(folder).Children.GetAsync().Result;
      var driveItemCollection = driveItemPage.Value;
      // Graph returns the children in pages; each next link is followed up to the last page.
      while (driveItemPage.OdataNextLink != null)
      {
        driveItemPage = graphClient.Drives[driveItem.Id].Root.ItemWithPath(folder).Children.WithUrl(driveItemPage.OdataNextLink).GetAsync().Result;
        driveItemCollection.AddRange(driveItemPage.Value);
      }

      List<SharePointDocument> res = new List<SharePointDocument>();

      // Folders have no File facet and are skipped, so only files are returned.
      foreach (var doc in driveItemCollection)
      {
        if (doc.File != null)
          res.Add(new SharePointDocument()
          {
            Id = doc.Id,
            Name = doc.Name
          });
      }

      return res;
    }

    private Drive GetBaseDrive(GraphServiceClient graphClient)
    {
      if (_baseDrive == null)
      { 
        // Addresses the site by server-relative path, e.g.
        // /sites/example.sharepoint.com:/sites/Docs:/drive, which returns that site's default
        // document library.
        var drive = new Microsoft.Graph.Sites.Item.Drive.DriveRequestBuilder($"{graphClient.RequestAdapter.BaseUrl}/sites/{GetHostName()}:/sites/{GetDocumentLibraryName()}:/drive", graphClient.RequestAdapter).GetAsync().Result;

        _baseDrive = drive;
      }
      return _baseDrive;
    }

    private string GetDocumentLibraryName()
    {
      Uri uri = new Uri(_dmsSharePointDocumentLibraryUrl);
      string[] parts = uri.PathAndQuery.Split('/');
      // PathAndQuery starts with '/', so '/sites/Docs/Shared%20Documents' splits into ['',
      // 'sites', 'Docs', ...] and index 2 is the site name 'Docs'; a URL with fewer than two path
      // segments throws IndexOutOfRangeException.
      string documentLibraryName = parts[2];

      return documentLibraryName;
    }

    private string GetHostName()
    {
      Uri uri = new Uri(_dmsSharePointDocumentLibraryUrl);
      return uri.DnsSafeHost;
    }

    public Stream GetDocumentAsStream(string documentPath)
    {
      // Folder normalization applies to the whole path, so disallowed characters in the file name
      // are also replaced with '-'.
      documentPath = NormalizeFolder(documentPath);

      var graphClient = GetGraphClient();
      var driveItem = GetBaseDrive(graphClient);


      var documentStream = graphClient.Drives[driveItem.Id].Root.ItemWithPath(documentPath).Content.GetAsync().Result;

      return documentStream;
    }

    public Stream GetDocumentByIdAsStream(string id)
    {

      var graphClient = GetGraphClient(); 
      var driveItem = GetBaseDrive(graphClient);

      // Addresses the item by id, so no path normalization is needed.
      var documentStream = graphClient.Drives[driveItem.Id].Items[id].Content.GetAsync().Result;

      return documentStream;
    }

    public bool isCorrectDocumentStore(string prefix)
    {
      // Throws NullReferenceException on a null path.
      return prefix.ToLowerInvariant().StartsWith(_SharePointPrefixLowerCase);
    }

    public IEnumerable<SharePointDocument> SearchDocuments(string folder, string searchPattern)
    {
      // A prefixed pattern carries its own folder: 'sharepoint:Docs\Sub\a.pdf' becomes folder
      // 'sharepoint:Docs\Sub' and pattern 'a.pdf', and the folder argument is discarded;
      // NormalizeFolder strips the prefix later.
      if (isCorrectDocumentStore(searchPattern))
      {
        string[] pathParts = searchPattern.Split('\\');
        string newFolderPath = string.Empty;
       
        for(int i = 0; i < pathParts.Length - 1; i++)
        {
          newFolderPath += pathParts[i];
          if (i < pathParts.Length - 2)
            newFolderPath += "\\";
        }

        folder = newFolderPath;
        searchPattern = pathParts[pathParts.Length - 1];
      }

      // Any remaining folder parts in the pattern are appended: folder 'Docs' with pattern
      // 'Sub\a.pdf' yields folder 'Docs\Sub' and pattern 'a.pdf'.
      if (searchPattern.Contains("\\"))
      {
        string[] pathParts = searchPattern.Split('\\');
        for (int i = 0; i < pathParts.Length - 1; i++)
        {
          if (!folder.EndsWith("\\") && !folder.EndsWith("/"))
            folder += "\\";
          folder += pathParts[i];
        }
        searchPattern = pathParts[pathParts.Length - 1];
      }

      folder = NormalizeFolder(folder);

      var graphClient = GetGraphClient();
      var driveItem = GetBaseDrive(graphClient);

      // The filter matches the name exactly after the same character replacement used for paths,
      // so patterns are not treated as wildcards.
      var driveItemCollection = graphClient.Drives[driveItem.Id].Root.ItemWithPath(folder).Children.GetAsync(r => r.QueryParameters.Filter = "name eq '" + ReplaceSpecialCharactersLikeVertec(searchPattern) + "'").Result.Value;

      List<SharePointDocument> res = new List<SharePointDocument>();

      foreach (var doc in driveItemCollection)
      {
        if (doc.File != null)
          res.Add(new SharePointDocument()
          {
            Id = doc.Id,
            Name = doc.Name
          });
      }

      return res;
    }

    private string NormalizeFolder(string folder)
    {
      // Prefix removal must follow the backslash swap but come before character replacement,
      // because replacing ':' first would turn 'sharepoint:' into 'sharepoint-' and leave it in
      // the path.
      folder = folder.Replace("\\", "/");
      folder = RemoveSharePointPrefix(folder);
      // Only one trailing slash is removed; 'Docs//' becomes 'Docs/'.
      if (folder.EndsWith("/"))
        folder = folder.Substring(0, folder.Length - 1);
      folder = ReplaceSpecialCharactersLikeVertec(folder);

      return folder;
    }


    /// <summary>
    /// Each of these characters is replaced with '-' in paths and search names, e.g. 'Q&amp;A #1'
    /// becomes 'Q-A -1'.
    /// </summary>
    private readonly List<char> _notAllowedSpecialCharsInVertec = new List<char> { '&', '~', '\'', '#', '%', '*', ':', '<', '>', '?', '{', '}', '|' };

    private string ReplaceSpecialCharactersLikeVertec(string folder)
    {
      foreach (char c in _notAllowedSpecialCharsInVertec)
      {
        folder = folder.Replace(c, '-');
      }

      return folder;
    }



    public void UploadDocument(string targetPath, string targetFileName, string sourcePathAndName)
    {

      targetPath = NormalizeFolder(targetPath);


      string contentType = MimeMapping.GetMimeMapping(sourcePathAndName);
      using (FileStream fileStream = new FileStream(sourcePathAndName, FileMode.Open, FileAccess.Read))
      {
        long documentLength = fileStream.Length;
      

        var graphClient = GetGraphClient();
        var driveItem = GetBaseDrive(graphClient);


        // The file name is appended without character replacement, so it reaches Graph exactly as
        // given.
        var uploadSession = graphClient.Drives[driveItem.Id].Root.ItemWithPath(targetPath + "/" + targetFileName)
            .CreateUploadSession
            .PostAsync(new CreateUploadSessionPostRequestBody()).Result;


              // This is the maximum chunk size that we will support. 
            int maxChunkSize = 320 * 1024 * 16;
        


        // Chunks are 320 KiB × 16 = 5,242,880 bytes, a multiple of 320 KiB as Graph upload
        // sessions require; a 12,000,000-byte file goes up in three requests.
        var largeFileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, fileStream, maxChunkSize, graphClient.RequestAdapter);
        DriveItem itemResult = null;

        //upload the chunks
        var result = largeFileUploadTask.UploadAsync().Result;

        // The FileStream is closed by the using block whether or not the upload succeeded.
        if (result.UploadSucceeded)
        {
          itemResult = result.ItemResponse;
        }
      }
    }

    /// <summary>
    /// The caller owns the stream and disposes it; reading Length needs a stream that supports it,
    /// such as a seekable one.
    /// </summary>
    public void UploadDocument(string targetPath, string targetFileName, Stream streamToUpload)
    {
      targetPath = NormalizeFolder(targetPath);


      long documentLength = streamToUpload.Length;


      var graphClient = GetGraphClient();
      var driveItem = GetBaseDrive(graphClient);


      var uploadSession = graphClient.Drives[driveItem.Id].Root.ItemWithPath(targetPath + "/" + targetFileName)
          .CreateUploadSession
          .PostAsync(new CreateUploadSessionPostRequestBody()).Result;


      // This is the maximum chunk size that we will support. 
      int maxChunkSize = 320 * 1024 * 16;



      // Same chunking as the file overload: the stream is sent in 5,242,880-byte slices.
      var largeFileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, streamToUpload, maxChunkSize, graphClient.RequestAdapter);
      DriveItem itemResult = null;

      //upload the chunks
      var result = largeFileUploadTask.UploadAsync().Result;

      if (result.UploadSucceeded)
      {
        itemResult = result.ItemResponse;
      }
    }

    public string GetMimeType(string documentPath)
    {
      // Normalized as in GetDocumentAsStream, so the item looked up has '-' in place of any
      // disallowed characters.
      documentPath = NormalizeFolder(documentPath);

      var graphClient = GetGraphClient();
      var driveItem = GetBaseDrive(graphClient);

      var docInfo = graphClient.Drives[driveItem.Id].Root.ItemWithPath(documentPath).GetAsync().Result;

      // For a folder the File facet is null and this line throws NullReferenceException.
      string mimeType = docInfo.File.MimeType;

      return mimeType;
    }



  }
}
