// Stand-in for the launcher's update site, a server that can't be had here. Usage, from this folder:
//   dotnet run -- <client folder> <version> [port, 5443]
// It zips the client folder, writes the manifest the launcher reads ({"schema":1,"version":N,
// "client":{"sha256":…,"bytes":…}} and its RSA SHA-256 signature, each a Base64 line), and serves
// GET releases/stable.manifest and releases/<sha256>.zip over HTTPS on loopback; anything else is 404.
// Its signing key, the public key as key XML (keys/public.xml, for the launcher's build) and a
// self-signed certificate for localhost (keys/cert.pem, for cert-sync --user) are made in keys/ on
// first start and kept.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

var port = args.Length > 2 ? int.Parse(args[2]) : 5443;
Directory.CreateDirectory("keys");
if (!File.Exists("keys/signing.pem"))
{
    using var signing = RSA.Create(2048);
    File.WriteAllText("keys/signing.pem", signing.ExportRSAPrivateKeyPem());
    File.WriteAllText("keys/public.xml", signing.ToXmlString(false));
    using var tls = RSA.Create(2048);
    // A subject of its own: cert-sync files certificates by subject, so a new one would replace an
    // older site's and then be removed with it.
    var request = new CertificateRequest("CN=localhost, OU=update site " + DateTime.UtcNow.Ticks, tls, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    File.WriteAllText("keys/cert.pem", certificate.ExportCertificatePem());
    File.WriteAllText("keys/cert.key", tls.ExportRSAPrivateKeyPem());
}

var package = new MemoryStream();
ZipFile.CreateFromDirectory(args[0], package);
var zip = package.ToArray();
var sha256 = Convert.ToHexStringLower(SHA256.HashData(zip));
var body = Encoding.UTF8.GetBytes("{\"schema\":1,\"version\":" + long.Parse(args[1]) + ",\"client\":{\"sha256\":\"" + sha256 + "\",\"bytes\":" + zip.Length + "}}");
using var key = RSA.Create();
key.ImportFromPem(File.ReadAllText("keys/signing.pem"));
var manifest = Encoding.ASCII.GetBytes(Convert.ToBase64String(body) + "\n" + Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) + "\n");

var builder = WebApplication.CreateSlimBuilder();
var server = X509Certificate2.CreateFromPemFile("keys/cert.pem", "keys/cert.key");
builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.UseHttps(server)));
var app = builder.Build();
app.MapGet("/releases/stable.manifest", () => Results.Bytes(manifest));
app.MapGet("/releases/" + sha256 + ".zip", () => Results.Bytes(zip, "application/zip"));
app.Run();
