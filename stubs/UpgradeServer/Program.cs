// Stand-in for the remote upgrade server that CgiUpgradeServiceClient talks to, which cannot be had here.
// It answers the client's XML requests from a data folder laid out as <ClientApp>/<DistroID>/, each
// distribution holding ._DORTELOR_UPGRADE_url, versions.xml and its MSI files, and serves that folder's
// files as they are to GET requests.
// Usage: UpgradeServer <loopback prefix, e.g. http://127.0.0.1:5080/> <data folder>
using System.Net;
using System.Text;
using System.Xml.Linq;

string prefix = args[0];
string dataFolder = Path.GetFullPath(args[1]);

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Upgrade server stand-in listening on {prefix}, serving {dataFolder}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    using HttpListenerResponse response = context.Response;
    // A connection per request: the listener now and then drops a reused keep-alive connection.
    response.KeepAlive = false;
    try
    {
        byte[] body;
        if (context.Request.HttpMethod == "POST")
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            body = Encoding.UTF8.GetBytes(Answer(XElement.Parse(reader.ReadToEnd())).ToString());
            response.ContentType = "application/xml";
        }
        else
        {
            string file = Path.Combine(dataFolder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            body = File.ReadAllBytes(file);
        }
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body);
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e);
        response.StatusCode = 500;
    }
}

// A GetFileListRequest is answered with the newest version in the distribution's versions.xml, a
// GetFileRequest with the named file of the distribution in base64.
XElement Answer(XElement request)
{
    string responseName = request.Name.LocalName.Replace("Request", "Response");
    XElement header = request.Element("Request")!.Element("Header")!;
    string app = (string)header.Element("ClientApp")!;
    string distro = (string)header.Element("DistroID")!;
    string folder = Path.Combine(dataFolder, app, distro);
    string versionsFile = Path.Combine(folder, "versions.xml");
    if (!File.Exists(versionsFile))
    {
        return Error(responseName, "1", $"Unknown application {app} or distribution {distro}.");
    }

    string newest = XElement.Load(versionsFile).Elements("Version")
        .Select(version => (string)version.Element("NewVersion")!)
        .MaxBy(Version.Parse)!;
    XElement ok;
    if (request.Name.LocalName == "GetFileListRequest")
    {
        ok = new XElement("OK", new XElement("Version", newest));
    }
    else
    {
        string path = (string)request.Element("Request")!.Element("Body")!.Element("DownloadRequest")!.Element("File")!.Element("Path")!;
        string file = Path.Combine(folder, path);
        if (!File.Exists(file))
        {
            return Error(responseName, "2", $"No file {path} in distribution {distro} of {app}.");
        }
        ok = new XElement("OK", new XElement("File", Convert.ToBase64String(File.ReadAllBytes(file))));
    }

    return new XElement(responseName,
        new XElement("Answer", new XAttribute("product_name", app), new XAttribute("product_version", newest),
            new XElement("Body", new XAttribute("status", "ok"), ok)));
}

static XElement Error(string responseName, string code, string message) =>
    new(responseName,
        new XElement("Answer",
            new XElement("Body", new XAttribute("status", "error"),
                new XElement("Error", new XElement("Code", code), new XElement("Message", message)))));
