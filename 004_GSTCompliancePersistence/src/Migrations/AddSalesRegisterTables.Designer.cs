using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260621120918_AddSalesRegisterTables")]
    public partial class AddSalesRegisterTables : Migration
    {
    }
}
