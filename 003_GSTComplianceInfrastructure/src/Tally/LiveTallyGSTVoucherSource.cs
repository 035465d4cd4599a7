/*
 * Talks to a Tally Prime instance over plain HTTP on host:port by posting XML export envelopes
 * that define TDL collections inline, then turns the XML replies into application DTOs. The
 * connection test uses a timed GET; company discovery and voucher fetch each post their own
 * envelope through PostXmlAsync and parse the reply. GST registration discovery has no request of
 * its own: it runs a voucher fetch over the past week and reduces the vouchers to distinct GSTINs.
 * Every call builds and disposes its own HttpClient with its own timeout, so the logger is the
 * only state shared between calls. The parsing helpers are lenient: a missing, blank or unparsable
 * value becomes null or a fallback rather than an error.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Xml.Linq;
using GSTCompliance.Application.Features.Tally.DTOs;
using GSTCompliance.Application.Features.Tally.Sync;
using GSTCompliance.Application.Services;
using Microsoft.Extensions.Logging;

namespace GSTCompliance.Infrastructure.Tally;

/// <summary>
/// Reads read-only XML reports from Tally Prime and normalizes the response into the application model.
/// </summary>
public sealed class LiveTallyGSTVoucherSource : ITallyGSTVoucherSource
{
    /// <summary>
    /// Used only to warn when a voucher reply is not well-formed XML.
    /// </summary>
    private readonly ILogger<LiveTallyGSTVoucherSource> _logger;

    public LiveTallyGSTVoucherSource(ILogger<LiveTallyGSTVoucherSource> logger)
    {
        _logger = logger;
    }

    public async Task<TallyConnectionTestResult> TestConnectionAsync(string host, int port, CancellationToken cancellationToken)
    {
        var endpoint = BuildEndpoint(host, port);
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // The probe timeout is fixed at eight seconds whatever timeout the caller uses for
            // fetches.
            using var client = CreateClient(TimeSpan.FromSeconds(8));
            using var response = await client.GetAsync(endpoint, cancellationToken).ConfigureAwait(false);
            // The body is read even for a non-success status, so the byte count and version slot
            // also describe error pages.
            var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            stopwatch.Stop();

            // Success means only that the HTTP status was 2xx. The version slot gets a fixed
            // phrase whenever the body contains "Tally", and null otherwise.
            return new TallyConnectionTestResult(
                response.IsSuccessStatusCode,
                endpoint,
                "XML/HTTP",
                stopwatch.Elapsed,
                Encoding.UTF8.GetByteCount(responseBody),
                ExtractTallyVersion(responseBody),
                response.IsSuccessStatusCode
                    ? "Tally endpoint responded."
                    : $"Tally endpoint returned HTTP {(int)response.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            stopwatch.Stop();
            return new TallyConnectionTestResult(false, endpoint, "XML/HTTP", stopwatch.Elapsed, 0, null, ex.Message);
        }
    }

    public async Task<IReadOnlyList<TallyDiscoveredCompanyDto>> DiscoverCompaniesAsync(string host, int port, CancellationToken cancellationToken)
    {
        var companyReportXml = BuildCompanyDiscoveryEnvelope();
        var response = await PostXmlAsync(host, port, companyReportXml, TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false);
        // Malformed XML throws straight from XDocument.Parse here, without the warning log and
        // wrapping used on the voucher path.
        var document = XDocument.Parse(response);

        // COMPANY elements match at any depth and in any case. The name comes from a NAME child,
        // else from a NAME attribute. Blank names are dropped, and for duplicate names the first
        // one wins under the default case-sensitive comparison.
        return document.Descendants()
            .Where(x => string.Equals(x.Name.LocalName, "COMPANY", StringComparison.OrdinalIgnoreCase))
            .Select(x => new TallyDiscoveredCompanyDto(
                ChildValue(x, "NAME") ?? x.Attribute("NAME")?.Value ?? string.Empty,
                ChildValue(x, "GUID"),
                ChildValue(x, "FINANCIALYEAR")))
            .Where(x => !string.IsNullOrWhiteSpace(x.Name))
            .DistinctBy(x => x.Name)
            .ToList();
    }

    public async Task<IReadOnlyList<TallyDiscoveredGSTRegistrationDto>> DiscoverGSTRegistrationsAsync(string host, int port, string tallyCompanyName, CancellationToken cancellationToken)
    {
        // The window runs from seven days before today through today, so a company with no
        // vouchers in that week yields an empty list. GSTIN stays unset, so CompanyGSTIN can only
        // come from each voucher's CMPGSTIN.
        var request = new TallyGSTVoucherFetchRequest
        {
            Host = host,
            Port = port,
            TallyCompanyName = tallyCompanyName,
            FromDate = DateTime.Today.AddDays(-7),
            ToDate = DateTime.Today,
            Timeout = TimeSpan.FromSeconds(20)
        };

        var result = await FetchVouchersAsync(request, cancellationToken).ConfigureAwait(false);
        // The state code is just the first two characters of the GSTIN. The registration value
        // fills both of the last two slots. Rows are de-duplicated on the GSTIN and registration
        // pair, so one GSTIN can appear under several registrations.
        return result.Vouchers
            .Select(x => new TallyDiscoveredGSTRegistrationDto(
                x.GSTContext.CompanyGSTIN ?? string.Empty,
                TryStateCode(x.GSTContext.CompanyGSTIN),
                x.GSTContext.PlaceOfSupply,
                x.GSTContext.GSTRegistration,
                x.GSTContext.GSTRegistration))
            .Where(x => !string.IsNullOrWhiteSpace(x.GSTIN))
            .DistinctBy(x => new { x.GSTIN, x.RegistrationName })
            .ToList();
    }

    public async Task<TallyGSTVoucherFetchResult> FetchVouchersAsync(TallyGSTVoucherFetchRequest request, CancellationToken cancellationToken)
    {
        // The envelope is built before timing starts, so the request time covers only the HTTP
        // round trip and body read.
        var xml = BuildVoucherEnvelope(request);
        var requestStopwatch = Stopwatch.StartNew();
        var response = await PostXmlAsync(request.Host, request.Port, xml, request.Timeout, cancellationToken).ConfigureAwait(false);
        requestStopwatch.Stop();

        var parseStopwatch = Stopwatch.StartNew();
        // ParseVouchers is a lazy iterator, so ToList is what actually parses. Without it, parse
        // time would read near zero and the malformed-XML exception would surface later, wherever
        // the list was first enumerated.
        var vouchers = ParseVouchers(response, request.GSTIN).ToList();
        parseStopwatch.Stop();

        // The size is the UTF-8 byte count of the decoded string, not necessarily the bytes
        // received.
        return new TallyGSTVoucherFetchResult(
            vouchers,
            Encoding.UTF8.GetByteCount(response),
            requestStopwatch.Elapsed,
            parseStopwatch.Elapsed,
            $"{request.TallyCompanyName} {request.FromDate:yyyy-MM-dd} to {request.ToDate:yyyy-MM-dd}");
    }

    private static async Task<string> PostXmlAsync(string host, int port, string xml, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var client = CreateClient(timeout);
        using var content = new StringContent(xml, Encoding.UTF8, "text/xml");
        using var response = await client.PostAsync(BuildEndpoint(host, port), content, cancellationToken).ConfigureAwait(false);
        // Unlike TestConnectionAsync, a non-2xx status throws HttpRequestException to the caller
        // here.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each caller disposes the client it gets here with a using declaration.
    /// </summary>
    private static HttpClient CreateClient(TimeSpan timeout) => new() { Timeout = timeout };

    private static string BuildEndpoint(string host, int port)
    {
        // A blank host falls back to localhost. The port is not checked, and the scheme is always
        // http.
        var normalizedHost = string.IsNullOrWhiteSpace(host) ? "localhost" : host.Trim();
        return $"http://{normalizedHost}:{port}";
    }

    /// <summary>
    /// The envelope is constant. The HEADER ID names the collection defined in the TDL block, so
    /// the two names must stay equal.
    /// </summary>
    private static string BuildCompanyDiscoveryEnvelope() =>
        """
        <ENVELOPE>
          <HEADER>
            <VERSION>1</VERSION>
            <TALLYREQUEST>Export</TALLYREQUEST>
            <TYPE>Collection</TYPE>
            <ID>TelneRexCompanies</ID>
          </HEADER>
          <BODY>
            <DESC>
              <STATICVARIABLES>
                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
              </STATICVARIABLES>
              <TDL>
                <TDLMESSAGE>
                  <COLLECTION NAME="TelneRexCompanies" ISMODIFY="No">
                    <TYPE>Company</TYPE>
                    <FETCH>NAME,GUID</FETCH>
                  </COLLECTION>
                </TDLMESSAGE>
              </TDL>
            </DESC>
          </BODY>
        </ENVELOPE>
        """;

    private static string BuildVoucherEnvelope(TallyGSTVoucherFetchRequest request)
    {
        // Dates are written as yyyyMMdd in the invariant culture, which is the first format
        // ParseTallyDate tries when reading them back.
        var from = request.FromDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var to = request.ToDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // Only the company name can hold XML-special characters, so it is the only value escaped
        // before interpolation. The dates are digits only.
        var company = SecurityElementEscape(request.TallyCompanyName);

        return $"""
        <ENVELOPE>
          <HEADER>
            <VERSION>1</VERSION>
            <TALLYREQUEST>Export</TALLYREQUEST>
            <TYPE>Collection</TYPE>
            <ID>TelneRexGSTVouchers</ID>
          </HEADER>
          <BODY>
            <DESC>
              <STATICVARIABLES>
                <SVFROMDATE>{from}</SVFROMDATE>
                <SVTODATE>{to}</SVTODATE>
                <SVCURRENTCOMPANY>{company}</SVCURRENTCOMPANY>
                <SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT>
              </STATICVARIABLES>
              <TDL>
                <TDLMESSAGE>
                  <COLLECTION NAME="TelneRexGSTVouchers" ISMODIFY="No">
                    <TYPE>Voucher</TYPE>
                    <FETCH>DATE,VOUCHERTYPENAME,VOUCHERNUMBER,REFERENCE,MASTERID,ALTERID,CMPGSTIN,PARTYGSTIN,PARTYLEDGERNAME,GSTREGISTRATION,PLACEOFSUPPLY,RATEOFINVOICETAX,VCHGSTCLASS,VCHGSTSTATUSISAPPLICABLE,ISCANCELLED,ISOPTIONAL,ALLLEDGERENTRIES.LIST,LEDGERENTRIES.LIST,LEDGERNAME,AMOUNT,BILLALLOCATIONS.LIST</FETCH>
                  </COLLECTION>
                </TDLMESSAGE>
              </TDL>
            </DESC>
          </BODY>
        </ENVELOPE>
        """;
    }

    /// <summary>
    /// Because this is an iterator, the parse and its try/catch run only on first enumeration, not
    /// when the method is called.
    /// </summary>
    private IEnumerable<TallyVoucherDto> ParseVouchers(string responseXml, string? expectedCompanyGstin)
    {
        XDocument document;

        try
        {
            document = XDocument.Parse(responseXml);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Tally returned malformed XML during GST voucher fetch.");
            throw new InvalidOperationException("Tally returned a malformed XML response.", ex);
        }

        foreach (var voucher in document.Descendants().Where(x => string.Equals(x.Name.LocalName, "VOUCHER", StringComparison.OrdinalIgnoreCase)))
        {
            // The request's GSTIN fills in only when the voucher has no non-blank CMPGSTIN.
            var companyGstin = ChildValue(voucher, "CMPGSTIN") ?? expectedCompanyGstin;
            var ledgerEntries = ParseLedgerEntries(voucher).ToList();
            var gstStatusApplicable = ParseBool(ChildValue(voucher, "VCHGSTSTATUSISAPPLICABLE"));
            // A voucher is GST-relevant if its applicable flag parses as true or either GSTIN is
            // present. An absent flag counts as false.
            var isGstRelevant = gstStatusApplicable.GetValueOrDefault() || !string.IsNullOrWhiteSpace(companyGstin) || !string.IsNullOrWhiteSpace(ChildValue(voucher, "PARTYGSTIN"));

            // A voucher is dropped only when it is neither GST-relevant nor has a usable ledger
            // entry. One with ledger entries but no GST data is still yielded, with IsGSTRelevant
            // false.
            if (!isGstRelevant && ledgerEntries.Count == 0)
            {
                continue;
            }

            // An absent or unparsable date becomes DateTime.MinValue rather than skipping the
            // voucher.
            var voucherDate = ParseTallyDate(ChildValue(voucher, "DATE")) ?? DateTime.MinValue;
            // The voucher number falls back to REFERENCE, then to an empty string. The same value
            // is reused as the document number.
            var voucherNumber = ChildValue(voucher, "VOUCHERNUMBER") ?? ChildValue(voucher, "REFERENCE") ?? string.Empty;
            var voucherType = ChildValue(voucher, "VOUCHERTYPENAME") ?? voucher.Attribute("VCHTYPE")?.Value ?? string.Empty;

            // IsModified is always false and TaxLines is always empty here. Cancelled and optional
            // flags default to false when absent.
            yield return new TallyVoucherDto
            {
                MasterId = ChildValue(voucher, "MASTERID"),
                AlterId = ChildValue(voucher, "ALTERID"),
                SourceVoucherIdentifier = ChildValue(voucher, "GUID"),
                VoucherNumber = voucherNumber,
                VoucherType = voucherType,
                VoucherDate = voucherDate,
                DocumentNumber = voucherNumber,
                DocumentDate = voucherDate,
                PartyName = ChildValue(voucher, "PARTYLEDGERNAME") ?? string.Empty,
                IsGSTRelevant = isGstRelevant,
                IsCancelled = ParseBool(ChildValue(voucher, "ISCANCELLED")) ?? false,
                IsOptional = ParseBool(ChildValue(voucher, "ISOPTIONAL")) ?? false,
                IsModified = false,
                GSTContext = new TallyGSTContextDto(
                    companyGstin,
                    ChildValue(voucher, "PARTYGSTIN"),
                    ChildValue(voucher, "GSTREGISTRATION"),
                    ChildValue(voucher, "PLACEOFSUPPLY"),
                    ParseDecimal(ChildValue(voucher, "RATEOFINVOICETAX")),
                    ChildValue(voucher, "VCHGSTCLASS"),
                    gstStatusApplicable,
                    null),
                LedgerEntries = ledgerEntries,
                TaxLines = Array.Empty<TallyTaxLineDto>()
            };
        }
    }

    private static IEnumerable<TallyLedgerEntryDto> ParseLedgerEntries(XElement voucher)
    {
        // Both list names are matched at any depth below the voucher. If a reply carries both
        // lists, only ALLLEDGERENTRIES.LIST is used; nested matches each produce their own entry.
        var allLedgers = voucher.Descendants().Where(x => string.Equals(x.Name.LocalName, "ALLLEDGERENTRIES.LIST", StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var ledger in allLedgers.Count > 0 ? allLedgers : voucher.Descendants().Where(x => string.Equals(x.Name.LocalName, "LEDGERENTRIES.LIST", StringComparison.OrdinalIgnoreCase)))
        {
            var name = ChildValue(ledger, "LEDGERNAME");
            var amount = ParseDecimal(ChildValue(ledger, "AMOUNT"));

            // Entries without a ledger name or with an unparsable amount are skipped silently
            // rather than failing the voucher.
            if (string.IsNullOrWhiteSpace(name) || amount is null)
            {
                continue;
            }

            // The two flags follow the amount's sign. For example, -1500 gives (name, -1500, true,
            // false), 2000 gives (name, 2000, false, true), and zero sets both to false.
            yield return new TallyLedgerEntryDto(name, amount.Value, amount.Value < 0, amount.Value > 0);
        }
    }

    /// <summary>
    /// Only direct children are searched, the first case-insensitive match wins, and the value is
    /// trimmed. An empty element yields null, so the ?? fallbacks used with this helper fire for
    /// it.
    /// </summary>
    private static string? ChildValue(XElement element, string localName) =>
        element.Elements()
            .FirstOrDefault(x => string.Equals(x.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase))
            ?.Value
            ?.Trim() is { Length: > 0 } value ? value : null;

    private static DateTime? ParseTallyDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The compact yyyyMMdd form is tried first. Anything else falls through to a general
        // invariant-culture parse, and null comes back only if both fail.
        if (DateTime.TryParseExact(value.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var exact))
        {
            return exact;
        }

        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
    }

    private static decimal? ParseDecimal(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Commas are stripped first, so "1,23,456.50" becomes 123456.50. NumberStyles.Any also
        // accepts a sign, surrounding whitespace and parentheses, so "(500)" becomes -500.
        return decimal.TryParse(value.Replace(",", string.Empty, StringComparison.Ordinal).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
            ? result
            : null;
    }

    private static bool? ParseBool(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only Yes, True or 1 count as true. Any other non-blank text is false, while blank gives
        // null, so callers can tell an absent flag from "No".
        return value.Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
               value.Trim().Equals("True", StringComparison.OrdinalIgnoreCase) ||
               value.Trim().Equals("1", StringComparison.OrdinalIgnoreCase);
    }

    private static string? ExtractTallyVersion(string content) =>
        content.Contains("Tally", StringComparison.OrdinalIgnoreCase) ? "Tally endpoint responded" : null;

    /// <summary>
    /// Blank or one-character input gives null. Otherwise the first two characters are returned
    /// unchecked.
    /// </summary>
    private static string? TryStateCode(string? gstin) =>
        string.IsNullOrWhiteSpace(gstin) || gstin.Length < 2 ? null : gstin[..2];

    /// <summary>
    /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quotes and apostrophes, and a null name
    /// becomes an empty string.
    /// </summary>
    private static string SecurityElementEscape(string value) => SecurityElement.Escape(value) ?? string.Empty;
}
