using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260815224432_AddTallyGstTransactionPersistence")]
    public partial class AddTallyGstTransactionPersistence : Migration
    {
    }
}
