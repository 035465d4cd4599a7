using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260621135332_AddGstPortalSyncInfrastructure")]
    public partial class AddGstPortalSyncInfrastructure : Migration
    {
    }
}
