using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddPurchaseRegisterTables : Migration
    {
    }
}
