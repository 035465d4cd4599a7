using GSTCompliance.Persistence.Converters;
using GSTCompliance.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;
using Microsoft.Extensions.DependencyInjection;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    public partial class AddTallyGstSyncOrchestration : Migration
    {
        /// <summary>
        /// EF Core creates migrations by reflection, so this public parameterless constructor must
        /// remain; it performs no setup itself.
        /// </summary>
        public AddTallyGstSyncOrchestration()
        {
        }
    }
}
