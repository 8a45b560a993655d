/*
 * Serves a small zip of catalogue JSON from an HttpListener on a free loopback port and points
 * SpccCatalogService at it through IxvoRia:SpccDatabaseUrl. The test checks the option lists the
 * service sorts out. It then stops the listener and checks that a second service reports the
 * catalogue unavailable. Each service gets its own newly created temporary directory, so the
 * second one starts empty.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using IxvoRia.Api.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Services;

/// <summary>SpccCatalogService: the database is fetched from IxvoRia:SpccDatabaseUrl and sorted by entry type.</summary>
public class CoreSpccCatalogTests
{
    private static byte[] DatabaseZip()
    {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            void Add(string name, string json)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(json);
            }
            // Entries are sorted by their type field. OSC and mono sensors both count as sensors,
            // one named through model instead of name; mono filters count as filters, OSC_LPF as
            // light-pollution filters and WB_REF as white references. The unparsable file must not
            // stop the rest from loading.
            Add("db/sensors.json", """[{"type":"OSC_SENSOR","name":"Sony IMX571"},{"type":"MONO_SENSOR","model":"Sony IMX455"}]""");
            Add("db/filters.json", """[{"type":"MONO_FILTER","name":"Astronomik L-3"},{"type":"OSC_LPF","name":"Optolong L-Pro"}]""");
            Add("db/refs/wb.json", """{"type":"WB_REF","name":"Average Spiral Galaxy"}""");
            Add("db/broken.json", "{ not json");
        }
        return buffer.ToArray();
    }

    [Fact]
    public async Task Options_come_from_the_configured_download_and_stay_unavailable_when_it_fails()
    {
        // A free port is found and released so that HttpListener can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var zip = DatabaseZip();
        // The listener answers exactly one request, with 200 and the zip only for /spcc.zip.
        // Awaiting it after GetOptionsAsync confirms that the request was made.
        var serving = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/spcc.zip" ? 200 : 404;
            if (ctx.Response.StatusCode == 200) await ctx.Response.OutputStream.WriteAsync(zip);
            ctx.Response.Close();
        });
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        ISpccCatalogService Catalog(string url) => new SpccCatalogService(http,
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["IxvoRia:SpccDatabaseUrl"] = url }).Build(),
            NullLogger<SpccCatalogService>.Instance, Directory.CreateTempSubdirectory("spcc").FullName);

        var options = await Catalog($"http://127.0.0.1:{port}/spcc.zip").GetOptionsAsync(CancellationToken.None);
        await serving;

        Assert.True(options.Available);
        // Sensors come back in name order, not in file order.
        Assert.Equal(new[] { "Sony IMX455", "Sony IMX571" }, options.Sensors);
        Assert.Equal(new[] { "Astronomik L-3" }, options.Filters);
        Assert.Equal(new[] { "Optolong L-Pro" }, options.Lpfs);
        Assert.Equal(new[] { "Average Spiral Galaxy" }, options.WhiteRefs);

        server.Stop();
        // With the listener stopped the download fails, and the service reports unavailable with
        // empty lists instead of throwing.
        var refused = await Catalog($"http://127.0.0.1:{port}/spcc.zip").GetOptionsAsync(CancellationToken.None);
        Assert.False(refused.Available);
        Assert.Empty(refused.Sensors);
    }
}
