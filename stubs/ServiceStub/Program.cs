// Stand-in for the services the programs call (a game's server, a sign-in service, the update check):
// a plain HTTP server on 127.0.0.1, for runs and tests that point DORROLIX_SERVICE_URL at it.
//
//   dotnet ServiceStub.dll <port> <data folder>
//
// A request is answered with the file of the data folder named after the last segment of the URL
// path ("index" for "/"), with ".post" added for a POST; no such file gives 404. The files are read
// at each request. In an answer, each {des:KEY:TEXT} (KEY of eight characters) becomes KEY followed by
// the hex of TEXT in UTF-8, zero-padded and encrypted with DES (ECB) under KEY: the form that
// Authentication's PayloadCodec.DecryptDes reads. Each request is appended to requests.log in the
// data folder: "METHOD path?query", then the body, if any, on the next line after two spaces.
//
// What the programs ask for, by file name:
//   GetMessagesEx_T9    messages INI (BeanfunUrlBuilder.BuildMessagesIniUrl)
//   GameInfo.ini        game info INI (BuildGameInfoIniUrl)
//   install.report      install report (BuildReportInstalledUrl)
//   login_otp.php       OTP reply, "<marker>;{des:KEY:OTP}" (BuildOtpUrl)
//   login_otp.php.post  launch-ticket OTP reply, JSON (BuildOtpUrlFromLaunchTicket)
//   SetToken.post       sign-in reply of LoginService, JSON
//   CheckVersion.ashx   update check, JSON with Version and PatchFileURL
// The server prints "listening <url>" once it accepts requests and runs until it is stopped.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

if (args.Length != 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: ServiceStub <port> <data folder>");
    return 2;
}

var data = Path.GetFullPath(args[1]);
var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("listening " + prefix);

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    var body = request.HasEntityBody ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : "";
    var pathAndQuery = request.RawUrl ?? "/";
    File.AppendAllText(Path.Combine(data, "requests.log"),
        $"{request.HttpMethod} {pathAndQuery}\n" + (body.Length > 0 ? $"  {body}\n" : ""));

    var segment = request.Url!.AbsolutePath.TrimEnd('/').Split('/').Last();
    var file = Path.Combine(data, (segment.Length == 0 ? "index" : segment) + (request.HttpMethod == "POST" ? ".post" : ""));
    var response = context.Response;
    if (File.Exists(file))
    {
        var bytes = Encoding.UTF8.GetBytes(Regex.Replace(File.ReadAllText(file), @"\{des:(.{8}):([^}]*)\}",
            m => m.Groups[1].Value + EncryptDes(m.Groups[1].Value, m.Groups[2].Value)));
        response.ContentType = "text/plain; charset=utf-8";
        response.OutputStream.Write(bytes);
    }
    else
    {
        response.StatusCode = 404;
    }

    response.Close();
}

static string EncryptDes(string key, string text)
{
    using var des = DES.Create();
    des.Key = Encoding.UTF8.GetBytes(key);
    return Convert.ToHexString(des.EncryptEcb(Encoding.UTF8.GetBytes(text), PaddingMode.Zeros));
}
