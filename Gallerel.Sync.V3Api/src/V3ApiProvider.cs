#region

using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Gallerel.EnterpriseApi.Models;
using Gallerel.L10N.StringRepository.Resources.Common;
using Gallerel.ServerAccessUtilities;
using Gallerel.Sync.V3Api.Adapters;
using Gallerel.Sync.Common;
using Gallerel.Sync.Common.Interfaces;
using Gallerel.Sync.V3Api.InternalInterfaces;
using Gallerel.Sync.V3Api.PayloadObjects;
using Gallerel.Sync.V3Api.PayloadObjects.Profile;
using Gallerel.Utilities;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion

namespace Gallerel.Sync.V3Api {
  /// <summary>
  ///   Class for the V3 API.
  /// </summary>
  public partial class V3ApiProvider : IGallerelAPIv2, IFolders, IFiles {
    /// <summary>
    ///   Default scope value is not yet supported by sever, so OAuthHelper will use empty value.
    /// </summary>
    private const string Scope = "";

    private readonly V3Adapter _v3Adapter;

    private readonly ConnectivityManager _connectivityManager;

    /// <summary>ClientId value.</summary>
    private readonly string _clientId;

    /// <summary>ClientSecret value.</summary>
    private readonly string _clientSecret;

    /// <summary>Config provider for this tool.</summary>
    protected readonly IConfiguration SyncConfig;

    /// <summary>File system synchronization information that is specific to a profile.</summary>
    protected readonly IFoldersToSync FoldersToSync;

    /// <summary>The logger for this tool.</summary>
    protected readonly ILogger Logger;

    /// <summary>The log collector for this tool that collects all operation related to folders and files lists.</summary>
    protected readonly IListCallsLogger ListCallsLogger;

    /// <summary>All customizable brandable strings for this tool.</summary>
    protected readonly IBrandableStrings Brandable;

    /// <summary>Data container for recent file info</summary>
    protected readonly IFileInfoRepository FileInfoRepository;

    /// <summary>True if ping calls should be suspended.</summary>
    private bool _pingCallsSuspended;

    /// <summary>Current state of authorization.</summary>
    private AuthorizationState _authState;

    /// <summary>CancellationTokenSource to send notification that creating links has canceled.</summary>
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>A path for file with profile data on disk</summary>
    private string _profileConfigPath;

    /// <summary>Connection status</summary>
    private ConnectivityStatus _connectionStatus;

    /// <summary>Contents of the jsonp object returned from the mail app url.</summary>
    private MailSettings _mailSettings;

    /// <summary>Profile data from profile.json</summary>
    private ProfileData _profileData;

    /// <summary>Could store full list call hash</summary>
    private string _fullListCallHash;

    /// <summary>Could store top level folders list call hash</summary>
    private string _topLevelListCallHash;

    /// <summary>Could store base directory id</summary>
    private string _baseDirId;

    /// <summary>Could store verified host</summary>
    private string _currentVerifiedHost;

    private DateTime nextCertCheck = new DateTime(1960, 7, 4);

    /// <summary>Raised when sending email with selected files started.</summary>
    public event Action SendingMessageStarted = delegate { };

    /// <summary>Action that should be taken by the wipe thread.</summary>
    public event Action<string> WipeAction = delegate { };

    /// <summary>Raised when some call fails because of invalid access to the server.</summary>
    public event Action InvalidAccess = delegate { };

    /// <summary>Raised when SendEmail function finished adding attachments, creating links, and sending email.</summary>
    public event Action EmailFilesCompletedSuccessfully = delegate { };

    /// <summary>Raised when SendEmail function fails.</summary>
    public event Action<string> EmailFilesError = delegate { };

    /// <summary>Raised when SendEmail function reports some message to show.</summary>
    public event Action<string> EmailFilesMessage = delegate { };

    /// <summary>Raised when upload fails - server returned error.</summary>
    public event Action<string, string> UploadFail = delegate { };

    /// <summary>Raised when we need log error message.</summary>
    public event Action<string> LogError = delegate { };

    /// <summary>Raised when we need to display some message to the user.</summary>
    public event Action<string, bool> DisplayMessage = delegate { };

    /// <summary>Raised when SendEmail function reports some message to queue.</summary>
    public event Action<string, string, bool> QueueMessage = delegate { };

    /// <summary>Raised when we need to display some message just once.</summary>
    public event Action<string, string> ShowOnceMessage = delegate { };

    /// <summary>Raised when notifying progress on uploading files.</summary>
    public event Action<int> UploadProgress = delegate { };

    /// <summary>Raised when Authorization State changes.</summary>
    public event Action<AuthorizationState> AuthorizationState = delegate { };

    /// <summary>Raised when client is retrying to connect.</summary>
    public event Action<int> RetryingToConnect = delegate { };

    /// <summary>Raised when connection status changes.</summary>
    public event Action<ConnectivityStatus, bool> ConnectionStatusChanged = delegate { };

    /// <summary>Add file path to a list of unsyncable.</summary>
    public event Action<ReasonNotToSync, string> AddToNotSyncable = delegate { };

    /// <summary>Reports that size of file that has failed to sync.</summary>
    public event Action<string, long, long> FileExceedsMaxSizeToSend = delegate { };

    /// <summary>Initializes a new instance of the <see cref="V3ApiProvider" /> class.</summary>
    /// <param name="logger">The logger dependency.</param>
    /// <param name="listCallsLogger">The log collector dependency.</param>
    /// <param name="syncConfig">The config provider dependency.</param>
    /// <param name="brandable">The brandable strings dependency.</param>
    /// <param name="foldersToSync">The file system synchronization information that is specific to a profile dependency.</param>
    /// <param name="fileInfoRepository">Data container of recent file info</param>
    public V3ApiProvider(
        ILogger logger, IListCallsLogger listCallsLogger, IConfiguration syncConfig,
        IBrandableStrings brandable, IFoldersToSync foldersToSync, IFileInfoRepository fileInfoRepository
      ) {
      SyncConfig = syncConfig;
      Brandable = brandable;
      FoldersToSync = foldersToSync;
      Logger = logger;
      ListCallsLogger = listCallsLogger;
      FileInfoRepository = fileInfoRepository;

      _v3Adapter = new V3Adapter(logger);
      L10N.StringRepository.LocalizedStrings.Init();

      UpdateInternetProxy();
      // The callback is added to the process-wide ServicePointManager, so it applies to every
      // HTTPS request in the process, not only this provider's; each new instance adds another
      // handler.
      ServicePointManager.ServerCertificateValidationCallback += VerifyCertificate;
      // SecurityProtocols is parsed case-insensitively as a SecurityProtocolType name or
      // comma-separated list of names; an unknown name makes Enum.Parse throw and the constructor
      // fails.
      ServicePointManager.SecurityProtocol
        = (SecurityProtocolType) Enum.Parse(typeof (SecurityProtocolType), SyncConfig.SecurityProtocols, true);

      // The client id and secret pair is chosen once here and used by GetToken; on systems older
      // than Windows 7 the legacy pair is used and a warning is logged.
      if (IoUtils.IsWindows7OrAbove()) {
        _clientId     = "YOUR_CLIENT_ID";
        _clientSecret = @"YOUR_CLIENT_SECRET";
      } else {
        Logger.WriteLine(Severity.WARN, "Current system doesn’t support Secure Container. Legacy client id will be used.");
        _clientId     = "YOUR_LEGACY_CLIENT_ID";
        _clientSecret = "YOUR_LEGACY_CLIENT_SECRET";
      }

      // Subscribed before the connectivity manager is created, so an auth change raised during
      // construction reaches OnSyncConfigAuthChanged while _connectivityManager may still be null.
      SyncConfig.AuthChanged += OnSyncConfigAuthChanged;

      // ConnectivityManager comes from GetInstance, so the same manager may be shared by other
      // callers; the handlers below are added on every construction of this provider.
      _connectivityManager = ConnectivityManager.GetInstance(SyncConfig.SecondsToWaitForNetwork,numberOfAttempts: 3, logMessage: logMessage => Logger.WriteLine(Severity.MINOR, logMessage));
      _connectivityManager.Retrying += attempts => {
       Logger.WriteLine(Severity.INFO, $"Attempt to establish connection #{attempts}");
       // Forwards the attempt number to UI listeners after logging it.
       RetryingToConnect(attempts);
      };
      _connectivityManager.ExceptionOccurred += exception => {
        Logger.LogException(exception);
      };
      // A trust failure is shown to the user with the second argument true.
      _connectivityManager.TrustFailure += () => DisplayMessage(CommonResource.SslCertificateProblem, true);
      _connectivityManager.ConnectivityStatusChanged += OnConnectivityStatusChanged;
    }

    public RevInfoContainer AllEntitiesFromLastResponse { get; private set; }

    /// <summary>True if connected to SFTC server and browser app has been successfully authorized and there is no NoNetwork event.</summary>
    public bool ConnectedToServerAndAuthorized {
      // All four conditions must hold: a token alone is not enough, and while the manager is
      // retrying the provider counts as disconnected even if the status is still HasNetwork.
      get {
	  return !string.IsNullOrWhiteSpace(AccessToken)
          && AuthState == Common.AuthorizationState.Authorized
          && ConnectionStatus == ConnectivityStatus.HasNetwork
          && !_connectivityManager.IsRetryingToConnect;
      }
    }

    /// <summary>Access token to send with requests to the server.</summary>
    public string AccessToken { get; set; }

    /// <summary>True if folders to sync were initialized successfully.</summary>
    /// <remarks>Assuming that folders to sync have fixed top-level folders and could contain subfolders.</remarks>
    public bool FoldersToSyncInitialized { get; private set; }

    /// <summary>
    /// Id of top-level folder SYNC_BASE_1 or SYNC_BASE_2, depending on user profile
    /// </summary>
    public string SyncDirId { get; private set; }

    /// <summary>Current state of authorization.</summary>
    public AuthorizationState AuthState {
      get { return _authState; }
      set {
        // Listeners are notified only on a real change; setting the same state again raises
        // nothing.
        if (value != _authState) {
          _authState = value;
          // Losing authorization clears both folder ids, so GetTopFolders must fetch them again
          // before they are used.
          if (_authState == Common.AuthorizationState.NotAuthorized) {
            _baseDirId  = string.Empty;
            SyncDirId = string.Empty;
          }
          AuthorizationState(value);
        }
      }
    }

    public string ProfileConfigPath {
      get { return _profileConfigPath; }
      set {
        // Saving happens only when the path actually changes and profile data is already loaded;
        // the current data is then written to the new path.
        if (_profileConfigPath != value) {
          _profileConfigPath = value;
          if (_profileData != null) {
            SaveProfileData(_profileData);
          }
        }
      }
    }

    /// <summary>Connection status: no, trying to connect, connected</summary>
    public ConnectivityStatus ConnectionStatus {
      get { return _connectionStatus; }
      private set {
        _connectionStatus = value;
        Logger.WriteLine(Severity.INFO, $"ConnectionStatus = {value}");

        // Raised on every assignment, even when the value is unchanged, and reports whether the
        // manager is sleeping along with the status.
        ConnectionStatusChanged(_connectionStatus, _connectivityManager.IsSleeping);
      }
    }

    /// <summary>Stops posting links to the server.</summary>
    public void StopAttachingFiles() {
      // Locks on this instance; _cancellationTokenSource must have been created before this is
      // called.
      lock (this) {
        _cancellationTokenSource.Cancel();
      }
    }

    /// <summary>Method checks if returned json data contains any errors and displays any error messages</summary>
    /// <param name="jsonStr">The json string returned from the server</param>
    /// <param name="checkJsonStrForErrorCode">True to check json string for error code</param>
    /// <param name="displayMessage">True to display the error message.</param>
    /// <returns>True if any errors were encountered, false otherwise</returns>
    public bool CheckAndHandleErrorInResponse(
        string jsonStr, bool checkJsonStrForErrorCode, bool displayMessage = false
      ) {
      bool mustDisplayMessage;
      int errorCode;
      string convertedErrorCode;
      // The error code and extra code from the overload are not used here; only the converted
      // message and its display flag are passed on.
      var error = CheckAndHandleErrorInResponse(jsonStr, checkJsonStrForErrorCode, out convertedErrorCode, out errorCode, out mustDisplayMessage);
      // The displayMessage parameter is not consulted; whether the message is shown depends on the
      // flag returned by the overload.
      if (error) {
        DisplayMessage(convertedErrorCode, mustDisplayMessage);
      }

      return error;
    }

#if OLDER_COPY
    /// <summary>Obtains base directory id and gets contents of the top-level base folder.</summary>
    /// <param name="allSubfoldersAndFiles">True to return all subfolders and files.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>Task result is a RevInfoContainer instance.</returns>
    /// <remarks>File with ext mapping contains items only for directories because we need to filter sync dirs by exts.
    /// Normal files already have extension in their names.</remarks>
    public async Task<RevInfoContainer> GetTopFolders(bool allSubfoldersAndFiles, CancellationToken cancellationToken) {
      // The base folder id is resolved on every call, so each listing costs two server requests.
      var idPathPair = await GetBaseDirId();
      // An empty or blank id is treated as no base folder, and nothing is stored in that case.
      if (string.IsNullOrWhiteSpace(idPathPair.Item1)) {
        throw new DirectoryNotFoundException(string.Format(Brandable.GeneralErrorResource, "No base directory id was returned."));
      }
      // Both ids are stored only after the id check passes; SyncDirId takes the path value, which
      // is the second tuple item.
      _baseDirId = idPathPair.Item1;
      SyncDirId = idPathPair.Item2;

      var request = new ListFoldersRequest {Url = GetMethodUrl(string.Format("/seos/v3/acfs/folders/{0}", _baseDirId))};

      LogCallTime(request.RequestType, request.Url);

      // Only this request honours the cancellation token; the base id request before it cannot be
      // cancelled.
      var response = await IoUtils.RequestPostResponse(request, cancellationToken);
      var jsonStr = IoUtils.GetResponseString(response);
      // An empty body is reported with the HTTP status, since there is no JSON to parse.
      if (string.IsNullOrWhiteSpace(jsonStr)) {
        throw new RequestFailedException(response.StatusCode, response.StatusDescription);
      }

      // Parse errors here are not caught by the block below, so a malformed body is thrown without
      // the raw response being logged.
      var jsonObj = JObject.Parse(jsonStr);
      try {
        // The full list holds all subfolders and files; the other branch holds only top-level
        // revision info.
        if (allSubfoldersAndFiles) {
          AllEntitiesFromLastResponse = RevInfoHandler.GetTopLevelFullList(jsonObj);
        } else {
          AllEntitiesFromLastResponse = RevInfoHandler.GetTopLevelRevInfo(jsonObj);
        }
      } catch {
        // The raw response is logged at critical level before the exception is thrown again to the
        // caller.
        Logger.WriteLine(Severity.CRITIC, $"API Provider got next response from the server: {jsonStr}");
        // Trough the exception to initialize reporting process
        throw;
      }
      // The same result is kept in AllEntitiesFromLastResponse for later readers.
      return AllEntitiesFromLastResponse;
    }

    /// <summary>Method gets the base directory id for the current user.</summary>
    /// <returns>Task result is a directory id.</returns>
    private async Task<Tuple<string, string>> GetBaseDirId() {
      var infoForConnectionRequest = new GetInfoForConnectionRequest { Url = GetMethodUrl("/seos/v3/acfs/account/getinfoforconnection") };

      LogCallTime(infoForConnectionRequest.RequestType, infoForConnectionRequest.Url);

      var infoForConnectionResponse = await IoUtils.RequestPostResponse(infoForConnectionRequest);
      var jsonInfoForConnectionStr = IoUtils.GetResponseString(infoForConnectionResponse);
      // Passing false skips the error-code check of the body and shows the message with the flag
      // from the overload.
      if (CheckAndHandleErrorInResponse(jsonInfoForConnectionStr, false)) {
        throw new Exception(Brandable.GetBaseFolderIdErrorResource);
      }
      
      // Expects an object with Root_dir whose "0" key holds the base folder; if either key is
      // missing, the indexer returns null and the next line throws.
      var jsonRootDirObj   = JObject.Parse(jsonInfoForConnectionStr)["Root_dir"]["0"];
      var baseDirId  = (string) jsonRootDirObj["id"];
      var baseDirPath  = (string) jsonRootDirObj["path"];
      Logger.WriteLine(Severity.INFO, $"GetBaseDirId returned id = {baseDirId}, path = {baseDirPath}");
      return new Tuple<string, string>(baseDirId, baseDirPath);
    }
#endif
    public Task<RevInfoContainer> GetTopFolders(bool allSubfoldersAndFiles, CancellationToken cancellationToken) => MakeTopFolders(allSubfoldersAndFiles, cancellationToken);

    private Task<Tuple<string, string>> GetBaseDirId() => GetSyncDIRId();

    /// <summary>
    /// Token errors carrying a description are shown to the user instead of logged; token errors
    /// without a description are dropped.
    /// </summary>
    public void GetTokenLoggingCallback(Severity severity, object data) {
      var tokenError = data as GallerelTokenError;
      if (tokenError != null) {
        if (!string.IsNullOrWhiteSpace(tokenError.error_description)) {
          DisplayMessage(tokenError.error_description, false);
        }
      } else {
        LoggingCallback(severity, data);
      }
    }

    public GallerelToken GetToken(string authCode) {
      string errorCodeReceived;
      // The error code output by Token is not used; the caller only gets the returned token.
      return OAuthHelper.Token(new OAuthTokenRequestData {
        ClientId = _clientId,
        ClientSecret = _clientSecret,
        GrantValue = authCode,
        Device = SyncConfig.Device,
        GrantType = OAuthTokenRequestData.GrantTypes.authorization_code,
        Host = SyncConfig.Auth,
        LoggingCallback = LoggingCallback,
        ProductName = Brandable.ProductName,
        RedirectUri = GetMethodUrl("/oauth_callback.php")
      }, out errorCodeReceived);      
    }

    public void Logout() {
      Logger.WriteLine(Severity.INFO, "Logging out...");
      // The server call only revokes the token; AccessToken and AuthState are not cleared here.
      OAuthHelper.Revoke(new OAuthRevokeRequestData {
        Url = GetMethodUrl("/seos/v3/acfs/account/logout"),
        AccessToken = AccessToken,
        LoggingCallback = LoggingCallback
      });
    }
  } // Main class
} // end namespace
