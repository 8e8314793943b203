/*
 * Reverses the BitLocker and schedule migration. Down removes the plan foreign key from
 * ScheduledJobs and drops the five tables the migration added. It then strips one index and
 * thirteen schedule columns from ScheduledJobs, leaving that table itself in place.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace AlleNo.Server.Data.Migrations;

/// <summary>
/// Adds BitLocker status + recovery keys + access log, and the rich Schedule model.
/// </summary>
public partial class BitLockerAndSchedules : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The key comes off first because it is built on PlanId and its index, and the database
        // rejects dropping either while the constraint still holds them.
        migrationBuilder.DropForeignKey(
            name: "FK_ScheduledJobs_Plans_PlanId",
            table: "ScheduledJobs");

        // Each table goes in one step, so any rows it holds are lost on rollback; only
        // ScheduledJobs survives with its older data.
        migrationBuilder.DropTable(name: "BitLockerKeyAccessLogs");
        migrationBuilder.DropTable(name: "BitLockerVolumes");
        migrationBuilder.DropTable(name: "ScheduleTargets");
        migrationBuilder.DropTable(name: "BitLockerRecoveryKeys");
        migrationBuilder.DropTable(name: "BitLockerStatuses");

        // The PlanId index is removed before the PlanId column; then each added column is dropped
        // along with its stored schedule settings.
        migrationBuilder.DropIndex(name: "IX_ScheduledJobs_PlanId", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "CatchUpMissed", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "DayOfMonth", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "DaysOfWeekMask", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "LastRunNote", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "MonthlyPattern", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "MonthlyWeekday", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "PlanId", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "Recurrence", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "RepeatEvery", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "StartDate", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "TargetMode", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "TimeOfDayMinutes", table: "ScheduledJobs");
        migrationBuilder.DropColumn(name: "WeekOfMonth", table: "ScheduledJobs");
    }
}
