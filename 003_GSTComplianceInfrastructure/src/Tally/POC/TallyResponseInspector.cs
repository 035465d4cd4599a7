/*
 * Parses a captured XML response and checks which required field names occur as element names
 * anywhere in it. A separate static helper rejects date ranges that run backwards or exceed a day
 * limit.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GSTCompliance.Infrastructure.Tally.POC;

public sealed class TallyResponseInspector
{
    public TallyPocInspectionResult InspectXml(
        string response,
        IEnumerable<string> requiredFields)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Counted before parsing so the size is reported even when the XML is invalid.
        var captureBytes = Encoding.UTF8.GetByteCount(response);

        try
        {
            var document = XDocument.Parse(response, LoadOptions.None);
            // Only local names are kept, so namespace prefixes are ignored, and names differing
            // only in case collapse into one entry.
            var elementNames = document.Descendants()
                .Select(element => element.Name.LocalName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var available = new HashSet<string>(elementNames, StringComparer.OrdinalIgnoreCase);

            // A field counts as present if any element anywhere has that name, regardless of its
            // position; repeated required fields yield repeated statuses.
            var statuses = requiredFields
                .Select(field => new TallyPocFieldStatus(
                    field,
                    available.Contains(field),
                    available.Contains(field)
                        ? "Verified in captured XML"
                        : "UNVERIFIED"))
                .ToList();

            return new TallyPocInspectionResult(
                true,
                true,
                captureBytes,
                elementNames,
                statuses,
                "XML parsed successfully. Field availability only reflects the captured response.");
        }
        catch (Exception exception) when (
            exception is XmlException or InvalidOperationException)
        {
            // Only XML and invalid-operation errors become a failure result with every field
            // unverified; other exceptions propagate. An empty response string also lands here,
            // since it is not parseable XML.
            return new TallyPocInspectionResult(
                false,
                false,
                captureBytes,
                Array.Empty<string>(),
                requiredFields
                    .Select(field => new TallyPocFieldStatus(field, false, "UNVERIFIED"))
                    .ToList(),
                exception.Message);
        }
    }

    public static TallyPocDateRange ValidateDateRange(
        DateOnly from,
        DateOnly to,
        int maximumDays)
    {
        if (to < from)
        {
            throw new ArgumentException(
                "The POC date range end date cannot be before the start date.");
        }

        var range = new TallyPocDateRange(from, to);

        // Days comes from TallyPocDateRange; with a maximum of zero or less, any range with
        // positive Days is rejected.
        if (range.Days > maximumDays)
        {
            throw new ArgumentException(
                $"The POC date range cannot exceed {maximumDays} day(s).");
        }

        return range;
    }
}
