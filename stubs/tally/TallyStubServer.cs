// Stands in for Tally's XML-over-HTTP server (default port 9000), which cannot be had here.
// GET answers that the server is running; POST answers the company and GST voucher collection
// requests that LiveTallyGSTVoucherSource sends, from a JSON data file re-read on every request.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace TallyStub;

/// <summary>
/// A loopback HTTP server answering like Tally's XML server. The data file holds "companies"
/// (objects of NAME, GUID, FINANCIALYEAR) and "vouchers" (objects keyed by the Tally tag names,
/// plus "company" naming the owning company). Each property becomes a child element of the same
/// name; an array property becomes one element per item (e.g. ALLLEDGERENTRIES.LIST), and true/false
/// become Yes/No.
/// </summary>
public sealed class TallyStubServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public TallyStubServer(int port, string dataFilePath)
    {
        Port = port;
        DataFilePath = Path.GetFullPath(dataFilePath);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
    }

    public int Port { get; }

    /// <summary>
    /// Read again on every POST, so a test may rewrite it between two syncs.
    /// </summary>
    public string DataFilePath { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ListenAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var (status, contentType, body) = (200, "text/plain; charset=utf-8", "TallyPrime Server is Running");
        try
        {
            if (context.Request.HttpMethod == "POST")
            {
                using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding);
                (status, body) = Answer(XDocument.Parse(reader.ReadToEnd()));
                contentType = "text/xml; charset=utf-8";
            }
        }
        catch (XmlException ex)
        {
            (status, body) = (400, "Malformed request XML: " + ex.Message);
        }
        catch (Exception ex)
        {
            (status, body) = (500, ex.ToString());
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int Status, string Body) Answer(XDocument request)
    {
        // Like Tally, a TDL collection is answered by the type of object it collects.
        var type = request.Descendants("COLLECTION").Elements("TYPE").FirstOrDefault()?.Value.Trim();
        var data = JsonNode.Parse(File.ReadAllText(DataFilePath))!;
        IEnumerable<XElement> items;

        if (string.Equals(type, "Company", StringComparison.OrdinalIgnoreCase))
        {
            items = data["companies"]!.AsArray().Select(x => ToElement("COMPANY", x!.AsObject()));
        }
        else if (string.Equals(type, "Voucher", StringComparison.OrdinalIgnoreCase))
        {
            var company = Value(request, "SVCURRENTCOMPANY") ?? string.Empty;
            var from = Value(request, "SVFROMDATE") ?? "00000000";
            var to = Value(request, "SVTODATE") ?? "99999999";

            // Both sides are yyyyMMdd, so ordinal comparison orders them as dates.
            items = data["vouchers"]!.AsArray()
                .Select(x => x!.AsObject())
                .Where(x => string.Equals(x["company"]?.ToString().Trim(), company, StringComparison.OrdinalIgnoreCase))
                .Where(x => string.CompareOrdinal(x["DATE"]?.ToString(), from) >= 0 && string.CompareOrdinal(x["DATE"]?.ToString(), to) <= 0)
                .Select(x => ToElement("VOUCHER", x));
        }
        else
        {
            return (400, $"Unknown collection type '{type}'.");
        }

        var envelope = new XElement("ENVELOPE",
            new XElement("HEADER", new XElement("VERSION", 1), new XElement("STATUS", 1)),
            new XElement("BODY", new XElement("DESC"), new XElement("DATA", new XElement("COLLECTION", items))));
        return (200, envelope.ToString());
    }

    private static string? Value(XDocument document, string localName) =>
        document.Descendants().FirstOrDefault(x => x.Name.LocalName == localName)?.Value.Trim();

    private static XElement ToElement(string name, JsonObject source) =>
        new(name, source
            .Where(x => x.Key != "company")
            .SelectMany(x => x.Value is JsonArray list
                ? list.Select(item => ToElement(x.Key, item!.AsObject()))
                : [new XElement(x.Key, Text(x.Value))]));

    private static string Text(JsonNode? value) => value?.GetValueKind() switch
    {
        System.Text.Json.JsonValueKind.True => "Yes",
        System.Text.Json.JsonValueKind.False => "No",
        null => string.Empty,
        _ => value.ToString()
    };
}
