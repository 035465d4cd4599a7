using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260628184710_AddAnnualComplianceTables")]
    public partial class AddAnnualComplianceTables : Migration
    {
    }
}
