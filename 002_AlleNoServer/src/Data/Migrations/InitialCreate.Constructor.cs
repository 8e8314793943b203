/*
 * Gives the partial InitialCreate migration class an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace AlleNo.Server.Data.Migrations;

public partial class InitialCreate : Migration {
    public InitialCreate() {
    }
}
