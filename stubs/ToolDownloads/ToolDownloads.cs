// Stands in for the downloads of the optional tools (GraxpertDownloadUrl, RcAstroDownloadUrl), by
// default on 127.0.0.1:5034: GET /graxpert.zip, /graxpert.tar.gz, /rc-astro.zip and /rc-astro.tar.gz
// answer an archive, in the two formats ArchiveToolInstaller unpacks, holding that stand-in program
// (the scripts graxpert and rc-astro beside this file) at its top level, packed when it starts.
using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Stubs.ToolDownloads;

public static class ToolDownloads
{
    private const UnixFileMode Executable = (UnixFileMode)0b111_101_101;

    public static void Main(string[] args) =>
        StartAsync($"http://127.0.0.1:{args.FirstOrDefault() ?? "5034"}").GetAwaiter().GetResult().WaitForShutdown();

    /// <summary>Serves on <paramref name="urls"/> until the returned app is stopped.</summary>
    public static async Task<WebApplication> StartAsync(string urls)
    {
        var archives = new Dictionary<string, byte[]>();
        foreach (var tool in new[] { "graxpert", "rc-astro" })
        {
            using var resource = new MemoryStream();
            await typeof(ToolDownloads).Assembly.GetManifestResourceStream(tool)!.CopyToAsync(resource);
            archives[tool + ".zip"] = Zip(tool, resource.ToArray());
            archives[tool + ".tar.gz"] = TarGz(tool, resource.ToArray());
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet("/{file}", (string file) => archives.TryGetValue(file, out var bytes)
            ? Results.Bytes(bytes, file.EndsWith(".zip") ? "application/zip" : "application/gzip", file)
            : Results.NotFound());
        await app.StartAsync();
        return app;
    }

    private static byte[] Zip(string name, byte[] program)
    {
        var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create))
        {
            var entry = zip.CreateEntry(name);
            entry.ExternalAttributes = (int)Executable << 16;
            using var target = entry.Open();
            target.Write(program);
        }
        return archive.ToArray();
    }

    private static byte[] TarGz(string name, byte[] program)
    {
        var archive = new MemoryStream();
        using (var gz = new GZipStream(archive, CompressionLevel.Optimal))
        using (var tar = new TarWriter(gz))
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { Mode = Executable, DataStream = new MemoryStream(program) });
        return archive.ToArray();
    }
}
