// Stands in for the GST portal (services.gst.gov.in and return.gst.gov.in), which cannot be had here.
// A loopback web server with the pages and controls PortalAutomationService drives: login with
// username, password and a captcha it draws and checks; the OTP step; the welcome page; the returns
// dashboard (fin / quarter / mon selects and SEARCH) with the GSTR-1, GSTR-2B and GSTR-3B tiles; the
// GSTR-2B download page, the GSTR-1 offline download page and the GSTR-1 page with its e-invoice
// Excel. Each download is built from the data file's invoices for the signed-in user's GSTIN and the
// period searched: GSTR-2B as Excel, GSTR-1 as JSON, GSTR-3B as JSON (sales are outward supplies,
// GSTR-2B purchases the ITC). The browser reaches it through PortalAutomationService's routing
// (GSTC_PORTAL_URL), so its links carry the portal's real host names. One session at a time:
// opening the login page starts a new one.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Web;
using ClosedXML.Excel;

namespace GSTCompliance.Stubs.GstPortal;

public sealed class GstPortalServer : IDisposable
{
    private const string Services = "https://services.gst.gov.in";
    private const string Returns = "https://return.gst.gov.in";
    private static readonly string[] Months = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames[..12];
    private static readonly string[] Quarters = ["Quarter 1 (Apr - Jun)", "Quarter 2 (Jul - Sep)", "Quarter 3 (Oct - Dec)", "Quarter 4 (Jan - Mar)"];
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly HashSet<string> _generatedGstr1 = new();
    private PortalUser? _user;
    private bool _otpVerified;

    /// <summary>Port 0 picks a free loopback port.</summary>
    public GstPortalServer(int port, string dataFilePath)
    {
        Port = port == 0 ? FreePort() : port;
        DataFilePath = Path.GetFullPath(dataFilePath);
        _listener.Prefixes.Add(BaseUrl);
    }

    public int Port { get; }

    /// <summary>The value for GSTC_PORTAL_URL.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>Read again on every request.</summary>
    public string DataFilePath { get; }

    /// <summary>The captcha the open login page shows; null when no login page is open.</summary>
    public string? Captcha { get; private set; }

    /// <summary>The OTP last sent to the user's mobile (printed on the console, as the SMS).</summary>
    public string? SentOtp { get; private set; }

    /// <summary>Logins refused for a wrong captcha, username or password.</summary>
    public int RefusedLogins { get; private set; }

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

            _ = Task.Run(() => ServeAsync(context));
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var form = request.HasEntityBody
            ? HttpUtility.ParseQueryString(await new StreamReader(request.InputStream).ReadToEndAsync())
            : new NameValueCollection();
        Reply reply;
        try
        {
            lock (_gate)
            {
                reply = Route(request.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant(), request.QueryString, form);
            }
        }
        catch (Exception ex)
        {
            reply = new Reply(500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
        }

        var response = context.Response;
        response.StatusCode = reply.Status;
        response.ContentType = reply.ContentType;
        if (reply.FileName is not null) response.AddHeader("Content-Disposition", $"attachment; filename=\"{reply.FileName}\"");
        await response.OutputStream.WriteAsync(reply.Body);
        response.Close();
    }

    private Reply Route(string path, NameValueCollection query, NameValueCollection form)
    {
        var period = query["rtn_prd"] ?? string.Empty;
        switch (path)
        {
            case "/services/login":
                _user = null;
                _otpVerified = false;
                SentOtp = null;
                return LoginPage(null, string.Empty);
            case "/services/captcha":
                return new Reply(200, "image/svg+xml", Encoding.UTF8.GetBytes(DrawCaptcha(Captcha ?? string.Empty)));
            case "/services/authenticate":
                var user = Load().Users.FirstOrDefault(x => x.Username == form["username"] && x.Password == form["user_pass"]);
                if (Captcha is null || form["captcha"]?.Trim() != Captcha)
                    return Refuse("Enter valid Letters shown in the image below.", form["username"]);
                if (user is null)
                    return Refuse("Invalid Username or Password. Please try again.", form["username"]);
                _user = user;
                Captcha = null;
                return Redirect($"{Services}/services/auth/fowelcome");
            case "/services/logout":
                _user = null;
                _otpVerified = false;
                Captcha = null;
                SentOtp = null;
                return Html("Logged out", $"<h3>You have logged out.</h3><a class=\"btn\" href=\"{Services}/services/login\">LOGIN</a>");
        }

        if (_user is null)
            return Redirect($"{Services}/services/login");
        switch (path)
        {
            case "/services/auth/otp/send":
                SentOtp = Random.Shared.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
                Console.WriteLine($"SMS to the mobile of {_user.Username}: your GST portal OTP is {SentOtp}");
                return new Reply(200, "text/plain", Encoding.UTF8.GetBytes("OTP sent to your registered mobile number."));
            case "/services/auth/otp/verify":
                _otpVerified = SentOtp is not null && form["otp"]?.Trim() == SentOtp;
                return _otpVerified ? Redirect($"{Services}/services/auth/fowelcome") : OtpPage("Invalid OTP. Please try again.");
            case "/services/auth/fowelcome" when !_otpVerified:
                return OtpPage(string.Empty);
        }

        if (!_otpVerified)
            return Redirect($"{Services}/services/login");
        var data = Load().Returns.FirstOrDefault(x => x.Gstin == _user.Gstin && x.Period == period) ?? new PeriodReturn(_user.Gstin, period, [], []);
        return path switch
        {
            "/services/auth/fowelcome" => Html("Welcome", $"<h3>Welcome {_user.Username}</h3><p>GSTIN {_user.Gstin}</p><a class=\"btn\" href=\"{Returns}/returns/auth/dashboard\">RETURN DASHBOARD</a>"),
            "/returns/auth/dashboard" => Dashboard(query),
            "/returns/auth/gstr2b" => Html("GSTR-2B", $"<h3>GSTR-2B - Auto-drafted ITC Statement</h3><p>GSTIN {_user.Gstin}, period {period}</p>"
                + $"<a class=\"btn\" href=\"/returns/auth/api/gstr2b/excel?rtn_prd={period}\">GENERATE EXCEL FILE TO DOWNLOAD</a>{Back}"),
            "/returns/auth/gstr1" => Html("GSTR-1", $"<h3>GSTR-1 - Details of outward supplies of goods or services</h3><p>GSTIN {_user.Gstin}, period {period}</p>"
                + $"<a class=\"btn\" href=\"/returns/auth/api/einvoice/excel?rtn_prd={period}\">DOWNLOAD DETAILS FROM E-INVOICES (EXCEL)</a>{Back}"),
            "/returns/auth/gstr/offlinedownload" => Html("Offline download", "<h3>Offline Upload and Download for GSTR-1</h3>"
                + "<ul class=\"nav-tabs\"><li><a class=\"nav-link\">UPLOAD</a></li><li><a class=\"nav-link\">DOWNLOAD</a></li></ul>"
                + $"<form method=\"post\" action=\"/returns/auth/gstr/offlinedownload/generate?rtn_prd={period}\"><button type=\"submit\">GENERATE JSON FILE TO DOWNLOAD</button></form>"
                + (_generatedGstr1.Contains(period) ? $"<p><a href=\"/returns/auth/api/offline/download/url?rtn_prd={period}&rtn_typ=GSTR1&file_num=1\">Click here to download - File 1</a></p>" : "<p>No file generated yet.</p>")
                + Back),
            "/returns/auth/gstr/offlinedownload/generate" => Generated(period),
            "/returns/auth/api/offline/download/url" when _generatedGstr1.Contains(period) => File($"GSTR1_{data.Gstin}_{period}.json", "application/json", Gstr1Json(data)),
            "/returns/auth/api/gstr2b/excel" => File($"{period}_{data.Gstin}_GSTR2B.xlsx", "application/octet-stream",
                Workbook("B2B", ["GSTIN of supplier", "Trade/Legal name", "Invoice number", "Invoice Date", "Invoice Value(₹)", "Reverse Charge", "Taxable Value (₹)", "Integrated Tax(₹)", "Central Tax(₹)", "State/UT Tax(₹)", "Cess(₹)"],
                    data.Purchases, x => [x.Gstin, x.Name, x.Number, x.Date, x.Value, "N", x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Cess])),
            "/returns/auth/api/gstr3b/download" => File($"GSTR3B_{data.Gstin}_{period}.json", "application/json", Gstr3bJson(data)),
            "/returns/auth/api/einvoice/excel" => File($"EINV_{data.Gstin}_{period}.xlsx", "application/octet-stream",
                Workbook("B2B", ["GSTIN/UIN of Recipient", "Recipient Name", "Document No", "Document Date", "Invoice Value", "Taxable Value", "Integrated Tax", "Central Tax", "State/UT Tax", "Cess"],
                    data.Sales, x => [x.Gstin, x.Name, x.Number, x.Date, x.Value, x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Cess])),
            _ => new Reply(404, "text/plain", Encoding.UTF8.GetBytes("Not found"))
        };
    }

    private const string Back = $" <a class=\"btn\" href=\"{Returns}/returns/auth/dashboard\">BACK</a>";

    private Reply Refuse(string error, string? username)
    {
        RefusedLogins++;
        return LoginPage(error, username ?? string.Empty);
    }

    private Reply Generated(string period)
    {
        _generatedGstr1.Add(period);
        return Redirect($"{Returns}/returns/auth/gstr/offlinedownload?rtn_prd={period}&rtn_typ=GSTR1");
    }

    /// <summary>Every login page shows a new six-digit captcha.</summary>
    private Reply LoginPage(string? error, string username)
    {
        Captcha = Random.Shared.Next(100000, 1000000).ToString(CultureInfo.InvariantCulture);
        return Html("Login", $"<h3>Login</h3><p class=\"err\">{error}</p><form method=\"post\" action=\"/services/authenticate\">"
            + $"<label>Username <input id=\"username\" name=\"username\" value=\"{WebUtility.HtmlEncode(username)}\"></label>"
            + "<label>Password <input id=\"user_pass\" name=\"user_pass\" type=\"password\"></label>"
            + $"<img src=\"/services/captcha?c={Guid.NewGuid():N}\" alt=\"captcha\" width=\"180\" height=\"56\">"
            + "<label>Type the characters you see in the image <input id=\"captcha\" name=\"captcha\" autocomplete=\"off\"></label>"
            + "<button type=\"submit\">LOGIN</button></form>");
    }

    private Reply OtpPage(string error) => Html("Verify OTP", $"<h3>Verify OTP</h3><p class=\"err\">{error}</p><p id=\"sent\"></p>"
        + "<button type=\"button\" onclick=\"fetch('/services/auth/otp/send',{method:'POST'}).then(r=>r.text()).then(t=>document.getElementById('sent').textContent=t)\">Send OTP</button>"
        + "<form method=\"post\" action=\"/services/auth/otp/verify\"><label>OTP <input id=\"otp\" name=\"otp\" autocomplete=\"off\"></label><button type=\"submit\">Verify</button></form>");

    private Reply Dashboard(NameValueCollection query)
    {
        string Select(string name, IEnumerable<string> options) =>
            $"<select name=\"{name}\"><option value=\"\">Select</option>"
            + string.Concat(options.Select(x => $"<option{(x == query[name] ? " selected" : "")}>{x}</option>")) + "</select>";

        // The financial-year select offers only three fixed years here, whereas the GST portal
        // lists every financial year since GST began.
        var body = "<h3>File Returns</h3><form method=\"get\" action=\"/returns/auth/dashboard\">"
            + $"<label>Financial Year {Select("fin", ["2024-25", "2025-26", "2026-27"])}</label>"
            + $"<label>Quarter {Select("quarter", Quarters)}</label><label>Period {Select("mon", Months)}</label>"
            + "<button type=\"submit\">SEARCH</button></form>";
        var month = Array.IndexOf(Months, query["mon"]) + 1;
        if (month > 0 && query["fin"] is { Length: >= 4 } fin)
        {
            var p = $"{month:D2}{int.Parse(fin[..4], CultureInfo.InvariantCulture) + (month < 4 ? 1 : 0)}";
            body += "<div class=\"tiles\">"
                + $"<div class=\"card\"><h4>GSTR-1</h4><p>Details of outward supplies of goods or services</p><a class=\"btn\" href=\"/returns/auth/gstr1?rtn_prd={p}\">VIEW</a> "
                + $"<a class=\"btn\" href=\"/returns/auth/gstr/offlinedownload?rtn_prd={p}&rtn_typ=GSTR1\">PREPARE OFFLINE</a></div>"
                + $"<div class=\"card\"><h4>GSTR-2B</h4><p>Auto-drafted ITC Statement</p><a class=\"btn\" href=\"/returns/auth/gstr2b?rtn_prd={p}\">DOWNLOAD</a></div>"
                + $"<div class=\"card\"><h4>GSTR-3B</h4><p>Monthly Return</p><a class=\"btn\" href=\"/returns/auth/api/gstr3b/download?rtn_prd={p}\">DOWNLOAD</a></div></div>";
        }

        return Html("Returns Dashboard", body);
    }

    private Reply Html(string title, string body) => new(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GST Portal - {title}</title><style>"
        + "body{font-family:sans-serif;margin:0}header{background:#1b3a6b;color:#fff;padding:10px}header a{float:right;color:#fff}"
        + "main{padding:16px}label{display:block;margin:8px 0}.err{color:#b00}.btn,button{margin:6px;padding:6px 12px}"
        + ".card{display:inline-block;border:1px solid #999;padding:10px;margin:6px;width:260px;vertical-align:top}</style></head>"
        + $"<body><header>Goods and Services Tax{(_user is null ? "" : $" <a href=\"{Services}/services/logout\">Logout</a>")}</header><main>{body}</main></body></html>"));

    /// <summary>
    /// A page that moves on at once, as the portal's own scripts do; the browser follows a script
    /// navigation through the routing, where a fulfilled 3xx answer would not be followed.
    /// </summary>
    private static Reply Redirect(string location) => new(200, "text/html; charset=utf-8",
        Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><script>location.replace('{location}')</script></head><body></body></html>"));

    private static Reply File(string name, string contentType, byte[] body) => new(200, contentType, body, name);

    /// <summary>Digits at odd angles over noise lines, as an image a person reads.</summary>
    private static string DrawCaptcha(string text)
    {
        var svg = new StringBuilder("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"180\" height=\"56\"><rect width=\"180\" height=\"56\" fill=\"#e8eef5\"/>");
        for (var i = 0; i < 5; i++)
            svg.Append($"<line x1=\"{Random.Shared.Next(180)}\" y1=\"{Random.Shared.Next(56)}\" x2=\"{Random.Shared.Next(180)}\" y2=\"{Random.Shared.Next(56)}\" stroke=\"#889\"/>");
        for (var i = 0; i < text.Length; i++)
            svg.Append($"<text x=\"{14 + i * 27}\" y=\"40\" font-size=\"30\" font-family=\"serif\" transform=\"rotate({Random.Shared.Next(-20, 21)} {24 + i * 27} 30)\">{text[i]}</text>");
        return svg.Append("</svg>").ToString();
    }

    private static byte[] Workbook(string sheetName, string[] headers, List<Invoice> invoices, Func<Invoice, XLCellValue[]> row)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(sheetName);
        for (var c = 0; c < headers.Length; c++) sheet.Cell(1, c + 1).Value = headers[c];
        for (var r = 0; r < invoices.Count; r++)
        {
            var values = row(invoices[r]);
            for (var c = 0; c < values.Length; c++) sheet.Cell(r + 2, c + 1).Value = values[c];
        }

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static byte[] Gstr1Json(PeriodReturn data) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        gstin = data.Gstin,
        fp = data.Period,
        b2b = data.Sales.GroupBy(x => x.Gstin).Select(g => new
        {
            ctin = g.Key,
            inv = g.Select(x => new { inum = x.Number, idt = x.Date, val = x.Value, rchrg = "N", inv_typ = "R", itms = new[] { new { num = 1, itm_det = Tax(x.Taxable, x.Igst, x.Cgst, x.Sgst, x.Cess) } } })
        })
    });

    private static byte[] Gstr3bJson(PeriodReturn data)
    {
        Dictionary<string, object> Sum(List<Invoice> list) =>
            Tax(list.Sum(x => x.Taxable), list.Sum(x => x.Igst), list.Sum(x => x.Cgst), list.Sum(x => x.Sgst), list.Sum(x => x.Cess));
        var itc = Sum(data.Purchases);
        itc.Remove("txval");
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            gstin = data.Gstin,
            ret_period = data.Period,
            sup_details = new { osup_det = Sum(data.Sales) },
            itc_elg = new { itc_avl = new[] { new Dictionary<string, object>(itc) { ["ty"] = "OTH" } }, itc_rev = Array.Empty<object>(), itc_net = itc }
        });
    }

    private static Dictionary<string, object> Tax(decimal taxable, decimal igst, decimal cgst, decimal sgst, decimal cess) =>
        new() { ["txval"] = taxable, ["iamt"] = igst, ["camt"] = cgst, ["samt"] = sgst, ["csamt"] = cess };

    private PortalData Load() => JsonSerializer.Deserialize<PortalData>(System.IO.File.ReadAllText(DataFilePath), JsonOptions)!;

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private sealed record Reply(int Status, string ContentType, byte[] Body, string? FileName = null);

    /// <summary>A portal login and the GSTIN it belongs to.</summary>
    public sealed record PortalUser(string Username, string Password, string Gstin);

    /// <summary>An invoice; the GSTIN and name are the customer's for a sale and the supplier's for a purchase.</summary>
    public sealed record Invoice(string Gstin, string Name, string Number, string Date, decimal Taxable, decimal Igst, decimal Cgst, decimal Sgst, decimal Cess)
    {
        public decimal Value => Taxable + Igst + Cgst + Sgst + Cess;
    }

    /// <summary>One GSTIN's invoices for one MMYYYY period.</summary>
    public sealed record PeriodReturn(string Gstin, string Period, List<Invoice> Sales, List<Invoice> Purchases);

    /// <summary>The data file: the logins, and the sales and GSTR-2B purchases per GSTIN and period.</summary>
    public sealed record PortalData(List<PortalUser> Users, List<PeriodReturn> Returns);
}
