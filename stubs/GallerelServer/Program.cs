// GallerelServer: a small working replacement of the product's server (which can't be had), for the tests and
// local runs. It serves only the calls the client makes: OAuth, /seos/v3/acfs/..., rest/..., /healthz and the wipe
// confirmation, over HTTPS on localhost (port 443 unless told otherwise), with a self-signed certificate for
// localhost made at start, whose public part is written as localhost.pem and localhost.cer to the certificate
// folder. Files are stored in <data>/files/<id>; ids, MD5 fingerprints and tokens are issued here. State other
// than the files lives in memory. It knows no licence and reports none as valid.
// A remote wipe is ordered with POST /stub/wipe, which answers the order's token: from then on every signed-in acfs
// and rest call answers with the wipe error, until a device confirms with that token (PATCH
// /rest/devices/me/actions/wipe, Bearer token); a confirmation with another token is refused.
// Start: dotnet stubs/GallerelServer/bin/GallerelServer.dll [--port 443] [--data DIR] [--certs DIR]
//        (or the variables GALLEREL_STUB_PORT, GALLEREL_STUB_DATA, GALLEREL_STUB_CERTS).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("GALLEREL_STUB_");
var port = int.Parse(builder.Configuration["port"] ?? "443");
var dataDir = Path.GetFullPath(builder.Configuration["data"] ?? "stub-data");
var certDir = Path.GetFullPath(builder.Configuration["certs"] ?? dataDir);
Directory.CreateDirectory(Path.Combine(dataDir, "files"));
Directory.CreateDirectory(certDir);

using var rsa = RSA.Create(2048);
var certRequest = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
san.AddDnsName("localhost");
certRequest.CertificateExtensions.Add(san.Build());
certRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
using var made = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
File.WriteAllText(Path.Combine(certDir, "localhost.pem"), made.ExportCertificatePem() + "\n");
File.WriteAllBytes(Path.Combine(certDir, "localhost.cer"), made.Export(X509ContentType.Cert));

builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.ListenLocalhost(port, l => l.UseHttps(cert));
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"GallerelServer ready on https://localhost:{port}/"));

const int BaseDir = 1, MyDir = 2;
const string Email = "user@localhost";
var gate = new object();
var nodes = new Dictionary<int, Node>
{
    [BaseDir] = new Node { Id = BaseDir, Name = "Base", IsFolder = true },
    [MyDir] = new Node { Id = MyDir, ParentId = BaseDir, Name = "My Folder", IsFolder = true, Syncable = true },
};
var nextId = 100;
var codes = new ConcurrentDictionary<string, bool>();
var access = new ConcurrentDictionary<string, bool>();
var refresh = new ConcurrentDictionary<string, bool>();
var mails = new List<object>();
string wipeToken = null;
var mimes = new FileExtensionContentTypeProvider();
var creator = new { userId = 1, name = Email };
var owner = new { roleId = 5, rights = 0L, name = "Owner" };
var permissions = new[] { "file_add", "folder_add", "rename", "folder_delete" }
    .Select((p, i) => new { id = i + 1, name = p, allowed = true, enabled = true }).ToArray();

string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
int Id(string s) => int.TryParse(s, out var i) ? i : -1;
long Unix(DateTime d) => new DateTimeOffset(d).ToUnixTimeSeconds();
string Blob(int id) => Path.Combine(dataDir, "files", id.ToString());
Node Live(int id, bool folder) { lock (gate) return nodes.TryGetValue(id, out var n) && !n.Deleted && n.IsFolder == folder ? n : null; }
Node Sibling(int parentId, string name, Node except = null) =>
    nodes.Values.FirstOrDefault(n => !n.Deleted && n != except && n.ParentId == parentId && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
bool Under(Node n, ICollection<int> ids) => n != null && (ids.Contains(n.Id) || Under(nodes.GetValueOrDefault(n.ParentId), ids));
string PathOf(Node n) => nodes.TryGetValue(n.ParentId, out var p) && p.Id != BaseDir ? PathOf(p) + "/" + n.Name : n.Name;
Node Add(Node n) { n.Id = nextId++; nodes[n.Id] = n; return n; }
// A folder below a top folder is syncable when its top folder is.
bool Syncable(Node n) => nodes.TryGetValue(n.ParentId, out var p) && p.Id != BaseDir ? Syncable(p) : n.Syncable;

IResult RestError(int status, string code, string message, string field = null) =>
    Results.Json(new { errors = new[] { new { code, message, field } } }, statusCode: status);
IResult NotFound(int id) => nodes.TryGetValue(id, out var n) && n.Deleted
    ? RestError(404, "ERR_ENTITY_DELETED_PERMANENTLY", "Entity is deleted")
    : RestError(404, "ERR_ENTITY_NOT_FOUND", "Entity not found");
IResult Exists() => RestError(409, "ERR_ENTITY_EXISTS", "Entity with the same name already exists", "name");
IResult AcfsError(string path, int code, string msg, int status = 200) =>
    Results.Json(new { error = 1, payload = new { code, msg, param = "", method = "/v3/acfs" + path } }, statusCode: status);

object User() => new
{
    id = 1, active = true, suspended = false, basedirId = BaseDir, created = DateTime.UtcNow.Date, deleted = false, email = Email,
    flags = 0, mydirId = MyDir, name = "Local User", syncdirId = MyDir.ToString(), userTypeId = 1, verified = true, @internal = true
};
object RestFolder(Node n) => new
{
    id = n.Id, name = n.Name, parentId = n.ParentId, userId = 1, created = n.Created, modified = n.Modified, deleted = false,
    permDeleted = false, type = "d", description = "", syncable = Syncable(n), path = PathOf(n),
    creator = new { id = 1, email = Email, name = "Local User" }, permissions
};
object RestFile(Node n) => new
{
    id = n.Id, name = n.Name, parentId = n.ParentId, userId = 1, created = n.Created, modified = n.Modified, deleted = false,
    permDeleted = false, type = "f", size = n.Size, mime = n.Mime, fingerprint = n.Md5, locked = 0,
    avStatus = "none", dlpStatus = "none", adminQuarantineStatus = "none", storageAvailable = true
};
object AcfsFolder(Node n) => new
{
    folderId = n.Id.ToString(), parentId = n.ParentId.ToString(), name = n.Name, created = Unix(n.Created), modified = Unix(n.Modified),
    deleted = 0, path = PathOf(n), tags = "", creator, userRole = owner, continuousSync = true, isSyncable = Syncable(n), isDeleted = false
};
object AcfsFile(Node n) => new
{
    fileId = n.Id.ToString(), parentId = n.ParentId.ToString(), name = n.Name, created = Unix(n.Created), modified = Unix(n.Modified),
    size = n.Size, fingerprint = n.Md5, mime = n.Mime, location = "", locked = false, quarantined = false,
    temporarilyUnavailable = "", creator, userRole = owner
};

app.MapGet("/healthz", () => Results.Text("OK\n"));

// OAuth: authorize is a plain stand-in that signs the one user in at once and redirects with a code.
app.MapGet("/oauth/authorize", (HttpRequest r) =>
{
    var code = NewToken();
    codes[code] = true;
    var redirect = r.Query["redirect_uri"].ToString();
    return Results.Redirect((redirect.Length > 0 ? redirect : "/oauth_callback.php") + "?code=" + code);
});
app.MapGet("/oauth_callback.php", () => Results.Text("Signed in."));
app.MapPost("/oauth/token", async (HttpRequest r) =>
{
    // Desktop Edit's token refresh (002 FileProvider.Refresh) sends its values in the query and no body.
    var f = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
    if (f.Count == 0) f = new FormCollection(r.Query.ToDictionary(q => q.Key, q => q.Value));
    var grant = f["grant_type"].ToString();
    var granted = grant == "authorization_code" ? codes.TryRemove(f["code"].ToString(), out _)
        : grant == "refresh_token" && refresh.TryRemove(f["refresh_token"].ToString(), out _);
    if (!granted)
        return Results.Json(new { error = "invalid_grant", error_description = "The grant is invalid, expired or already used." }, statusCode: 400);
    var token = new
    {
        access_token = NewToken(), expires_in = "3600", scope = "*/*/*", refresh_token = NewToken(),
        user_client_id = "1", profile_rights = "0", timezone = "UTC", dst = "0"
    };
    access[token.access_token] = true;
    refresh[token.refresh_token] = true;
    return Results.Json(token);
});

// The acfs calls: form POSTs carrying access_token; replies {"error":0,"payload":...} or an error payload.
void Acfs(string path, Func<IFormCollection, IResult> handle) =>
    app.MapPost("/seos/v3/acfs" + path, async (HttpRequest r) =>
    {
        var f = r.HasFormContentType ? await r.ReadFormAsync() : FormCollection.Empty;
        if (!access.ContainsKey(f["access_token"].ToString()))
            return AcfsError(path, 91, "Invalid access token", 401);
        if (wipeToken is { } wipe)
            return Results.Json(new
            {
                error = 1,
                payload = new { code = 91, msg = "Remote wipe", param = "", method = "/v3/acfs" + path, remote_wipe_users = new[] { Email }, remote_wipe_token = wipe }
            }, statusCode: 401);
        lock (gate) return handle(f);
    });
Acfs("/account/logout", f => { access.TryRemove(f["access_token"].ToString(), out _); return Results.Json(new { error = 0 }); });
Acfs("/account/getProfile", f => Results.Json(new
{
    error = 0,
    payload = new
    {
        user = creator, consumerId = "1", version = "1",
        preference = new { timezone = "UTC", dst = 0, profileRights = 0, ldapStatus = 0 },
        app = new
        {
            contactEmail = "admin@localhost", gettingStartedLink = "", winHelpLink = "", syncHostname = "localhost", sendFile = 1,
            autoUpdate = 1, appSessionRefreshTime = 3600L, folderCreate = 1, DefaultEncryptionScheme = "", secureContainerRequired = false,
            permission = new
            {
                action = new { upload = new { minRole = 3L } },
                role = new[] { "Downloader", "Collaborator", "Manager", "Owner", "Viewer" }
                    .Select((name, i) => new { roleId = i + 2, name, rank = (long)i, settable = 1 })
            },
            mail = new
            {
                ACL = new[] { "verify_recipient", "internal_and_recipient", "auth", "no_auth" },
                sendOptionEnabled = new { ACL = 1, linkExpiry = 1 }, defaultLinkExpiry = 7, maxLinkExpiry = 30
            }
        }
    }
}));
Acfs("/account/clientVersion", f => Results.Json(new { error = 0, payload = new { location = "", autoUpdate = true } }));
Acfs("/folders/list", f =>
{
    var live = nodes.Values.Where(n => !n.Deleted && n.Id != BaseDir);
    var sids = f.Keys.Where(k => k.StartsWith("sids[")).Select(k => Id(f[k])).ToHashSet();
    var folderId = Id(f["folderId"]);
    var picked = (f["top_level"] == "1" ? live.Where(n => n.IsFolder && n.ParentId == BaseDir)
        : f["full_depth"] == "1" ? live.Where(n => Under(n, sids))
        : live.Where(n => n.ParentId == (folderId == 0 ? BaseDir : folderId))).ToList();
    var folders = picked.Where(n => n.IsFolder).Select(AcfsFolder).ToList();
    var files = picked.Where(n => !n.IsFolder).Select(AcfsFile).ToList();
    var hash = Convert.ToHexStringLower(MD5.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { folders, files })));
    var same = f["result_hash"] == hash;
    return Results.Json(new
    {
        error = 0,
        payload = new Dictionary<string, object>
        {
            ["folders"] = same ? new List<object>() : folders, ["files"] = same ? new List<object>() : files,
            ["result_hash"] = hash, ["304_no_change"] = same ? 1 : 0
        }
    });
});
Acfs("/files/getInfo", f => Live(Id(f["fileId"]), false) is { } n
    ? Results.Json(new { error = 0, payload = AcfsFile(n) }) : AcfsError("/files/getInfo", 3000, "File not found"));
Acfs("/files/download", f => Live(Id(f["fileId"]), false) is { } n
    ? Results.File(Blob(n.Id), n.Mime, n.Name) : AcfsError("/files/download", 3000, "File not found"));
Acfs("/folders/move", f =>
{
    var (n, to) = (Live(Id(f["objectId"]), true), Live(Id(f["parentId"]), true));
    if (n == null || to == null) return AcfsError("/folders/move", 3000, "Folder not found");
    if (Under(to, new[] { n.Id })) return AcfsError("/folders/move", 3001, "Cannot move folder into itself");
    if (Sibling(to.Id, n.Name, n) != null) return AcfsError("/folders/move", 3002, "A folder with this name already exist");
    (n.ParentId, n.Modified) = (to.Id, DateTime.UtcNow);
    return Results.Json(new { error = 0, payload = new { new_folder_id = n.Id, message = "", object_name = n.Name } });
});

// The wipe confirmation carries the remote-wipe token, not an access token.
app.MapMethods("/rest/devices/me/actions/wipe", new[] { "PATCH" }, (HttpRequest r) =>
{
    if (wipeToken == null || r.Headers.Authorization.ToString() != "Bearer " + wipeToken)
        return RestError(401, "ERR_AUTH_UNAUTHORIZED", "Invalid wipe token");
    wipeToken = null;
    return Results.NoContent();
});
// Stub only: orders a remote wipe of the user's devices; the answer is the order's token.
app.MapPost("/stub/wipe", () => Results.Text(wipeToken = NewToken()));

// The rest/... calls (003 EnterpriseApiProvider): Bearer access token; errors as {"errors":[...]}.
var rest = app.MapGroup("/rest").AddEndpointFilter(async (c, next) =>
    !access.ContainsKey(c.HttpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", ""))
        ? RestError(401, "ERR_AUTH_UNAUTHORIZED", "Invalid access token")
        : wipeToken is { } wipe
            ? Results.Json(new { errors = new[] { new { code = "ERR_REMOTE_WIPE", message = "Remote wipe", remoteWipeToken = wipe, remoteWipeUsers = new[] { Email } } } }, statusCode: 401)
            : await next(c));
rest.MapGet("/users/me", () => Results.Json(User()));
rest.MapGet("/users/{id:int}", (int id) => id == 1 ? Results.Json(User()) : RestError(404, "ERR_ENTITY_NOT_FOUND", "User not found"));
rest.MapGet("/folders/{id:int}", (int id) => Live(id, true) is { } n ? Results.Json(RestFolder(n)) : NotFound(id));
rest.MapPost("/folders/{id:int}/folders", (int id, JsonObject body) =>
{
    lock (gate)
    {
        var name = (string)body["name"];
        if (Live(id, true) == null) return NotFound(id);
        if (Sibling(id, name) != null) return Exists();
        var n = Add(new Node { Name = name, ParentId = id, IsFolder = true, Syncable = (bool?)body["syncable"] ?? false });
        return Results.Json(RestFolder(n), statusCode: 201);
    }
});
rest.MapPut("/folders/{id:int}", (int id, JsonObject body) => Rename(id, true, (string)body["name"]));
rest.MapDelete("/folders/{id:int}", (int id) =>
{
    lock (gate)
    {
        if (Live(id, true) is not { } folder) return NotFound(id);
        foreach (var n in nodes.Values.Where(n => !n.Deleted && Under(n, new[] { folder.Id })))
        {
            n.Deleted = true;
            File.Delete(Blob(n.Id));
        }
        return Results.NoContent();
    }
});
rest.MapGet("/files/{id:int}", (int id) => Live(id, false) is { } n ? Results.Json(RestFile(n)) : NotFound(id));
rest.MapPut("/files/{id:int}", (int id, JsonObject body) => Rename(id, false, (string)body["name"]));
rest.MapDelete("/files/{id:int}", (int id) =>
{
    lock (gate)
    {
        if (Live(id, false) is not { } n) return NotFound(id);
        n.Deleted = true;
        File.Delete(Blob(id));
        return Results.NoContent();
    }
});
rest.MapPost("/files/actions/move", (HttpRequest r, JsonObject body) =>
{
    lock (gate)
    {
        var to = (int)body["destinationFolderId"];
        var files = r.Query["id:in"].ToString().Split(',').Select(s => Live(Id(s), false)).ToList();
        if (Live(to, true) == null) return NotFound(to);
        if (files.Contains(null)) return RestError(404, "ERR_ENTITY_NOT_FOUND", "File not found");
        if (files.Any(n => Sibling(to, n.Name, n) != null)) return Exists();
        files.ForEach(n => (n.ParentId, n.Modified) = (to, DateTime.UtcNow));
        return Results.Json(new { data = files.Select(RestFile) });
    }
});
rest.MapPost("/folders/{id:int}/files", async (int id, HttpRequest r) =>
{
    if (Live(id, true) == null) return NotFound(id);
    var name = r.Headers["X-KW-Name"].ToString();
    var temp = Blob(0) + Guid.NewGuid().ToString("N");
    await using (var file = File.Create(temp)) await r.Body.CopyToAsync(file);
    var md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(temp)));
    lock (gate)
    {
        // A file uploaded under a name its folder already holds becomes that file's new content.
        var n = Sibling(id, name) ?? Add(new Node { Name = name, ParentId = id });
        if (n.IsFolder) { File.Delete(temp); return Exists(); }
        File.Move(temp, Blob(n.Id), true);
        (n.Size, n.Md5, n.Modified) = (new FileInfo(Blob(n.Id)).Length, md5, DateTime.UtcNow);
        n.Mime = mimes.TryGetContentType(name, out var mime) ? mime : "application/octet-stream";
        return Results.Json(RestFile(n), statusCode: 201);
    }
});
rest.MapPost("/mail/actions/sendFile", (JsonObject body) =>
{
    lock (gate)
    {
        var files = (body["files"]?.AsArray() ?? new JsonArray()).Select(x => Live(Id((string)x), false)).ToList();
        if (files.Contains(null)) return RestError(404, "ERR_ENTITY_NOT_FOUND", "File not found", "files");
        body["files"] = new JsonArray(files.Select(n => (JsonNode)new JsonObject { ["id"] = n.Id, ["name"] = n.Name, ["fingerprint"] = n.Md5 }).ToArray());
        mails.Add(body);
        return Results.Json(new { id = mails.Count }, statusCode: 201);
    }
});
// Stub only, for the tests: every mail the server received, with its files resolved to id, name and fingerprint.
app.MapGet("/stub/mails", () => { lock (gate) return Results.Json(mails); });

// Desktop Edit: its TLS certificate is this server's own, as desktopedit_kwlocalhost_com.pfx with the password
// the client opens it with, zipped and encrypted as `openssl enc -aes-256-cbc -md md5` with downloadInfo's passphrase.
var certPassphrase = NewToken();
rest.MapGet("/certs/actions/downloadInfo", () => Results.Text(certPassphrase));
rest.MapGet("/certs/actions/download", () =>
{
    var zip = new MemoryStream();
    using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
    using (var entry = archive.CreateEntry("desktopedit_kwlocalhost_com.pfx").Open())
        entry.Write(made.ExportPkcs12(Pkcs12ExportPbeParameters.Pkcs12TripleDesSha1, "CERTIFICATE_PASSWORD_PLACEHOLDER"));
    var salt = RandomNumberGenerator.GetBytes(8);
    var keyIv = new List<byte>();
    for (var h = Array.Empty<byte>(); keyIv.Count < 48; keyIv.AddRange(h))
        h = MD5.HashData([.. h, .. System.Text.Encoding.UTF8.GetBytes(certPassphrase), .. salt]);
    using var aes = Aes.Create();
    aes.Key = keyIv.Take(32).ToArray();
    return Results.Bytes([.. "Salted__"u8, .. salt, .. aes.EncryptCbc(zip.ToArray(), keyIv.Skip(32).ToArray())]);
});
// The file being edited: its content (Peek and Download), its name, each saved version, and the transaction of a
// file the web app named one for, which this server finishes at once.
rest.MapGet("/files/{id:int}/content", (int id) => Live(id, false) is { } n ? Results.File(Blob(n.Id), n.Mime, n.Name) : NotFound(id));
rest.MapGet("/files", (HttpRequest r) => Results.Json(new
{
    data = r.Query["id:in"].ToString().Split(',').Select(s => Live(Id(s), false)).Where(n => n != null).Select(RestFile), links = Array.Empty<object>()
}));
rest.MapPost("/files/{id:int}/actions/file", async (int id, HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    if (Live(id, false) is not { } n || form.Files.Count == 0) return NotFound(id);
    using var content = new MemoryStream();
    await form.Files[0].CopyToAsync(content);
    lock (gate)
    {
        File.WriteAllBytes(Blob(id), content.ToArray());
        (n.Size, n.Md5, n.Modified) = (content.Length, Convert.ToHexStringLower(MD5.HashData(content.ToArray())), DateTime.UtcNow);
        return Results.Json(RestFile(n), statusCode: 201);
    }
});
rest.MapGet("/transactions/{id}", (string id) => Results.Json(new { id, transactionId = id, status = "completed", avStatus = "none", dlpStatus = "none" }));

IResult Rename(int id, bool folder, string name)
{
    lock (gate)
    {
        if (Live(id, folder) is not { } n) return NotFound(id);
        if (Sibling(n.ParentId, name, n) != null) return Exists();
        (n.Name, n.Modified) = (name, DateTime.UtcNow);
        return Results.NoContent();
    }
}

app.Run();

class Node
{
    public int Id, ParentId;
    public string Name, Md5 = "", Mime = "application/octet-stream";
    public bool IsFolder, Syncable, Deleted;
    public long Size;
    public DateTime Created = DateTime.UtcNow, Modified = DateTime.UtcNow;
}
