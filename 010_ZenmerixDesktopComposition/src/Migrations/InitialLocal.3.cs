using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenmerix.Desktop.Composition.Migrations
{
    /// <inheritdoc />
    public partial class InitialLocal : Migration
    {
    }
}
