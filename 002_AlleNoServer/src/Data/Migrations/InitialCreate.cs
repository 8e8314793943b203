/*
 * Rolls the schema back by dropping ten tables through Entity Framework Core's MigrationBuilder,
 * which queues each drop as an operation run in the order it is added.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlleNo.Server.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop removes the table's rows along with its structure, so this rollback
            // discards all stored data.
            migrationBuilder.DropTable(
                name: "DetectionRules");

            migrationBuilder.DropTable(
                name: "EnrollmentTokens");

            migrationBuilder.DropTable(
                name: "HardwareInventories");

            migrationBuilder.DropTable(
                name: "JobHistoryEntries");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "SoftwareInventoryItems");

            migrationBuilder.DropTable(
                name: "DeploymentJobs");

            migrationBuilder.DropTable(
                name: "Devices");

            migrationBuilder.DropTable(
                name: "PackageVersions");

            // Packages comes last, after PackageVersions and every other table.
            migrationBuilder.DropTable(
                name: "Packages");
        }
    }
}
