using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GSTCompliance.Persistence.Migrations
{
    public partial class AlignGstr3bTable4Lifecycle : Migration
    {
    }
}
