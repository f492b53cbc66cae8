using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WebApplication6.Shop.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
