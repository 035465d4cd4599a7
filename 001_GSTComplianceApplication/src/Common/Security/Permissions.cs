/*
 * Defines the permission strings, maps navigation tags to the permission each screen needs, and
 * adds Has and Demand checks on ICurrentUserService. Has grants any ":View" permission to every
 * signed-in user. For anything else it tries the exact permission first, then a "Category:*"
 * wildcard for the known write actions. Demand follows the same rules but throws
 * UnauthorizedAccessException instead of returning false.
 */
using GSTCompliance.Application.Common.Interfaces;

namespace GSTCompliance.Application.Common.Security;

public static class Permissions
{
    /// <summary>
    /// Has never passes this value to HasPermission itself, so any effect it has depends on
    /// HasPermission's implementation.
    /// </summary>
    public const string All = "*";
    public const string DashboardView = "Dashboard:View";
    public const string CompanyView = "Company:View";
    public const string CompanyCreate = "Company:Create";
    public const string CompanyEdit = "Company:Edit";
    public const string CompanyDelete = "Company:Delete";
    public const string ImportView = "Import:View";
    public const string ImportCreate = "Import:Create";
    public const string ImportDelete = "Import:Delete";
    public const string PurchaseView = "Purchase:View";
    public const string PurchaseExport = "Purchase:Export";
    public const string SalesView = "Sales:View";
    public const string SalesExport = "Sales:Export";
    public const string VendorView = "Vendor:View";
    public const string CustomerView = "Customer:View";
    public const string PortalView = "Portal:View";
    public const string PortalManage = "Portal:Manage";
    public const string PortalDownload = "Portal:Download";
    public const string ReconciliationView = "Reconciliation:View";
    public const string ReconciliationRun = "Reconciliation:Run";
    public const string ItcView = "ITC:View";
    public const string ItcManage = "ITC:Manage";
    public const string ComplianceView = "Compliance:View";
    public const string ComplianceApprove = "Compliance:Approve";
    public const string Gstr3bView = "GSTR3B:View";
    public const string Gstr3bRun = "GSTR3B:Run";
    public const string Gstr3bExport = "GSTR3B:Export";
    public const string Gstr1View = "GSTR1:View";
    public const string Gstr1Run = "GSTR1:Run";
    public const string Gstr1Export = "GSTR1:Export";
    public const string AnnualView = "Annual:View";
    public const string AnnualExport = "Annual:Export";
    public const string ReportsExport = "Reports:Export";
    public const string SettingsView = "Settings:View";
    public const string SettingsManage = "Settings:Manage";
    public const string SecurityManage = "Security:Manage";

    /// <summary>
    /// Lookups ignore case, so "settings" finds Settings:View; every mapped value ends in ":View".
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NavigationMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = DashboardView,
        ["CompanyManagement"] = CompanyView,
        ["ImportEngine"] = ImportView,
        ["PurchaseRegister"] = PurchaseView,
        ["VendorMaster"] = VendorView,
        ["SalesRegister"] = SalesView,
        ["CustomerMaster"] = CustomerView,
        ["GstPortalSync"] = PortalView,
        ["Reconciliation"] = ReconciliationView,
        ["ItcTracking"] = ItcView,
        ["Gstr3bReconciliation"] = ComplianceView,
        ["Gstr3bFilingCenter"] = Gstr3bView,
        ["Gstr1FilingCenter"] = Gstr1View,
        ["AnnualCompliance"] = AnnualView,
        ["Settings"] = SettingsView
    };

    /// <summary>
    /// Unknown tags fall back to Dashboard:View. Every result is therefore a read permission, which
    /// Has grants to any signed-in user.
    /// </summary>
    public static string ForNavigationTag(string tag)
    {
        return NavigationMap.TryGetValue(tag, out var permission)
            ? permission
            : DashboardView;
    }

    public static bool Has(this ICurrentUserService currentUser, string permission)
    {
        // An unauthenticated user gets nothing, not even read permissions.
        if (!currentUser.IsAuthenticated)
        {
            return false;
        }

        if (IsReadPermission(permission))
        {
            // Minimum profile can view modules. Write/change actions require
            // explicit permissions, while workbook report/status screens stay open.
            return true;
        }

        // An exact grant succeeds before any wildcard lookup.
        if (currentUser.HasPermission(permission))
        {
            return true;
        }

        // Each write action maps to its category wildcard. For example, GSTR1:Export with no exact
        // grant passes if HasPermission accepts "GSTR1:*". The switch matches the constants
        // case-sensitively, and unlisted permissions fall through unchanged.
        var categoryPermission = permission switch
        {
            CompanyCreate or CompanyEdit or CompanyDelete => "Company:*",
            ImportCreate or ImportDelete => "Import:*",
            PortalManage or PortalDownload => "Portal:*",
            ReconciliationRun => "Reconciliation:*",
            ItcManage => "ITC:*",
            ComplianceApprove => "Compliance:*",
            Gstr3bRun or Gstr3bExport => "GSTR3B:*",
            Gstr1Run or Gstr1Export => "GSTR1:*",
            AnnualExport => "Annual:*",
            PurchaseExport => "Purchase:*",
            SalesExport => "Sales:*",
            ReportsExport => "Reports:*",
            SettingsManage => "Settings:*",
            SecurityManage => "Security:*",
            _ => permission
        };

        // When no wildcard applies, the mapped value equals the input, so the result is false
        // rather than a second identical check; for example, "Foo:Edit" returns false.
        return !string.Equals(categoryPermission, permission, StringComparison.OrdinalIgnoreCase)
               && currentUser.HasPermission(categoryPermission);
    }

    /// <summary>
    /// Checks in the same order as Has; for example, Company:Delete without a "Company:Delete" or
    /// "Company:*" grant throws with the permission named in the message.
    /// </summary>
    public static void Demand(this ICurrentUserService currentUser, string permission)
    {
        if (!currentUser.IsAuthenticated)
        {
            throw new UnauthorizedAccessException("Please login to continue.");
        }

        // Returns before calling Has, so read permissions never reach the wildcard lookup.
        if (IsReadPermission(permission))
        {
            return;
        }

        if (!currentUser.Has(permission))
        {
            throw new UnauthorizedAccessException($"Access denied. Required permission: {permission}.");
        }
    }

    /// <summary>
    /// A case-insensitive suffix test, so "dashboard:view" also counts as a read; nothing else
    /// about the string is checked.
    /// </summary>
    private static bool IsReadPermission(string permission)
        => permission.EndsWith(":View", StringComparison.OrdinalIgnoreCase);
}
