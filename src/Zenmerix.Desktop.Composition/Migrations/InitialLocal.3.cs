using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenmerix.Desktop.Composition.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(global::Zenmerix.Desktop.Infrastructure.Persistence.LocalDbContext))]
    [Migration("20250101000000_InitialLocal")]
    public partial class InitialLocal : Migration
    {
    }
}
