/*
 * Supplies Entity Framework Core tooling, such as migration commands, with a context backed by a
 * fixed local SQLite file; the args passed in are ignored.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace IxvoRia.Api.Data;

public sealed class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<IxvoRiaDbContext>
{
    public IxvoRiaDbContext CreateDbContext(string[] args)
    {
        // Fixed database used only by design-time commands.
        var options = new DbContextOptionsBuilder<IxvoRiaDbContext>()
            .UseSqlite("Data Source=ixvoria-design-time.db")
            .Options;

        return new IxvoRiaDbContext(options);
    }
}
