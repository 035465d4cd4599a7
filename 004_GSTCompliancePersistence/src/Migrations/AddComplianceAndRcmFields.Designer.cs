using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260626204215_AddComplianceAndRcmFields")]
    public partial class AddComplianceAndRcmFields : Migration
    {
    }
}
