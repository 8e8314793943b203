#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace AlleNo.Server.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(AlleNoDbContext))]
[Migration("20260727112500_InitialCreate")]
public partial class InitialCreate : Migration
{
}
