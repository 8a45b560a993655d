using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace IxvoRia.Tests.Data;

public sealed class MigrationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder and database file. Pooling=False lets Dispose delete
    /// it, because a pooled connection would keep the file open.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ixvoria-data-").FullName;

    // Configured as HostBootstrap configures the server's context.
    private IxvoRiaDbContext NewContext() => new(new DbContextOptionsBuilder<IxvoRiaDbContext>()
        .UseSqlite($"Data Source={Path.Combine(_dir, "ixvoria.db")};Pooling=False")
        .AddInterceptors(new SqliteWalInterceptor())
        .Options);

    [Fact]
    public void NewDatabaseMigratesToTheModelAndKeepsATelescopesPhotos()
    {
        var telescope = new Telescope { Name = "Redcat 51", Alias = "redcat" };
        var session = new Session { Telescope = telescope, Status = SessionStatus.Shooting };
        var bucket = new PhotoBucket { Session = session, PhotoType = PhotoType.Light, ExposureSeconds = 120 };
        // DateTimeOffset equality compares the UTC instant, so the check at the end does not
        // require the +02:00 offset to survive.
        var captured = new DateTimeOffset(2026, 10, 3, 22, 15, 0, TimeSpan.FromHours(2));
        using (var db = NewContext())
        {
            db.Database.Migrate();
            Assert.Empty(db.Database.GetPendingMigrations());
            Assert.False(db.Database.HasPendingModelChanges());

            db.Photos.Add(new Photo
            {
                PhotoBucket = bucket,
                FileName = "Light_M31_120s.fit",
                SourcePath = "/EMMC Images/Autorun/Light/M31/Light_M31_120s.fit",
                DownloadStatus = DownloadStatus.Downloaded,
                CapturedAt = captured,
            });
            db.SaveChanges();
        }

        // A fresh context reads from the file and not from entities tracked by the first one.
        using (var db = NewContext())
        {
            var photo = db.Photos
                .Include(p => p.PhotoBucket!).ThenInclude(b => b.Session!).ThenInclude(s => s.Telescope)
                .Single();
            Assert.Equal(captured, photo.CapturedAt);
            Assert.Equal(DownloadStatus.Downloaded, photo.DownloadStatus);
            Assert.Equal(PhotoType.Light, photo.PhotoBucket!.PhotoType);
            Assert.Equal(SessionStatus.Shooting, photo.PhotoBucket.Session!.Status);
            Assert.Equal("Redcat 51", photo.PhotoBucket.Session.Telescope!.Name);
            Assert.Equal(1, photo.PhotoBucket.PhotoCount);
        }
    }

    // The migrated schema carries the model's check constraints, e.g. the end-of-night grace range.
    [Theory]
    [InlineData(0, true)]
    [InlineData(720, true)]
    [InlineData(-1, false)]
    [InlineData(721, false)]
    public void EndOfNightGraceMustStayWithinTwelveHours(int minutes, bool accepted)
    {
        // 0 and 720 are accepted and -1 and 721 are rejected, so the range is 0–720 minutes
        // inclusive.
        using var db = NewContext();
        db.Database.Migrate();
        db.Telescopes.Add(new Telescope { Name = "Seestar", Alias = "s50", EndOfNightGraceMinutes = minutes });
        if (accepted) db.SaveChanges();
        else Assert.Throws<DbUpdateException>(() => db.SaveChanges());
    }

    public void Dispose()
    {
        // A file still held open only leaves the temp folder behind and does not fail the test.
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
