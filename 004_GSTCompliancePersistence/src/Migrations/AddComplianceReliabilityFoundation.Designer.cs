using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using GSTCompliance.Persistence.Context;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    [DbContext(typeof(GSTComplianceDbContext))]
    [Migration("20260706182141_AddComplianceReliabilityFoundation")]
    public partial class AddComplianceReliabilityFoundation : Migration
    {        
        
    }
}
