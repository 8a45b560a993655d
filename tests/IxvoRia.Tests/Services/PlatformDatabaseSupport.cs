/*
 * Test helper that gives a service collection a fresh in-memory SQLite database. The database's
 * schema is created, the rows from an optional seed step are saved, and the built provider is
 * returned for the test to dispose.
 */
using IxvoRia.Api.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Services;

/// <summary>A fresh in-memory SQLite database behind the services, kept open for the provider's life.</summary>
internal static class PlatformDatabaseSupport
{
    public static async Task<ServiceProvider> BuildWithDatabaseAsync(this ServiceCollection services, Action<IxvoRiaDbContext>? seed = null)
    {
        // ":memory:" gives each connection its own private database, which lasts only while that
        // connection is open.
        var connection = new SqliteConnection("Data Source=:memory:");
        // The connection is opened before any context uses it, so EF Core does not open and close
        // it per operation. Closing it would drop the in-memory database.
        connection.Open();
        // Registering the one open connection keeps it reachable from the provider, together with
        // the database it holds.
        services.AddSingleton(connection);
        // Every context in every scope shares this same connection, so every scope sees the same
        // rows.
        services.AddDbContext<IxvoRiaDbContext>(o => o.UseSqlite(connection));
        var sp = services.BuildServiceProvider();
        // A short-lived scope for schema creation and seeding. It is disposed before the provider
        // is handed back.
        using var scope = sp.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IxvoRiaDbContext>();
        // Builds the tables from the EF model, since a new in-memory database starts empty.
        await db.Database.EnsureCreatedAsync();
        // Seeding is optional. Without a seed action, no save happens and the tables stay empty.
        if (seed is not null)
        {
            seed(db);
            await db.SaveChangesAsync();
        }
        return sp;
    }
}
