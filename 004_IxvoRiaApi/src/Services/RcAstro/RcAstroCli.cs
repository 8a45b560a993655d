using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxvoRia.Api.Configuration;
using IxvoRia.Api.DTOs;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// Drives RC-Astro's command-line tool through its '--json' output. Products and their licence
/// state are read from 'rc-astro --json', licences are handled with 'rc-astro license' and a
/// product's options are described with 'rc-astro &lt;product&gt; --json'.
/// </summary>
public sealed partial class RcAstroCli(IRcAstroProcess process, IOptions<AppSettings> settings, ILogger<RcAstroCli> logger)
	: IRcAstroCli
{
	/// <summary>How long probing the tool may take (--json never starts a model).</summary>
	private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(30);

	/// <summary>Contacting RC-Astro's licence servers is the one probe that waits on the network.</summary>
	private static readonly TimeSpan LicenseTimeout = TimeSpan.FromMinutes(15);

	/// <summary>A whole run of one product.</summary>
	private static readonly TimeSpan RunTimeout = TimeSpan.FromMinutes(60);

	/// <summary>How long a status answer is reused when no live reading is asked for.</summary>
	private static readonly TimeSpan StatusLifetime = TimeSpan.FromSeconds(15);

	private static readonly string[] ExecutableNames = OperatingSystem.IsWindows()
		? ["rc-astro.exe", "RC-Astro.exe"]
		: ["rc-astro", "RC-Astro"];

	/// <summary>
	/// Sent as 'rc-astro --host IxvoRia-&lt;IxvoRia's own version&gt;' so the tool knows which
	/// application started it.
	/// </summary>
	internal static string HostName { get; } = "IxvoRia-" + (typeof(RcAstroCli).Assembly
		.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
		?.InformationalVersion ?? "0").TrimStart('v').Split('+')[0];

	private readonly IRcAstroProcess _process = process;
	private readonly IOptions<AppSettings> _settings = settings;
	private readonly ILogger<RcAstroCli> _logger = logger;
	/// <summary>
	/// Serialises status readings and licence commands, which both read and replace _cached.
	/// </summary>
	private readonly SemaphoreSlim _statusGate = new(1, 1);
	/// <summary>
	/// Only one product run proceeds at a time; a second caller waits here until the first finishes
	/// or fails.
	/// </summary>
	private readonly SemaphoreSlim _runGate = new(1, 1);

	/// <summary>
	/// The last status and the moment it was read, compared against Now() for StatusLifetime; null
	/// forces a fresh reading.
	/// </summary>
	private (RcAstroStatus Status, DateTimeOffset At)? _cached;
	/// <summary>
	/// Set by every successful 'rc-astro --json' reading; HostArguments depends on it, so it stays
	/// null until the tool has described itself.
	/// </summary>
	private double? _schemaVersion;

	/// <summary>Seams for the tests: where the tool may be found, whether it can be used here, what
	/// time it is, and the environment it is run with. Production keeps the path lookup, the real
	/// clock and the environment that makes rc-astro run unprivileged in a Linux container.</summary>
	internal Func<IEnumerable<string>> Candidates { get; init; } = DefaultCandidates;
	internal Func<string, bool> Exists { get; init; } = File.Exists;
	internal Func<bool> PlatformSupported { get; init; } = () =>
		!OperatingSystem.IsLinux() || System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
			== System.Runtime.InteropServices.Architecture.X64;
	internal Func<DateTimeOffset> Now { get; init; } = () => DateTimeOffset.UtcNow;
	internal Func<IReadOnlyDictionary<string, string>?> ToolEnvironment { get; init; } = ProcessEnvironment;

	public const string AccountUrl = "https://www.rc-astro.com/account/";

	/// <summary>rc-astro's exit status for a run that needs a licence activation.</summary>
	public const int NotLicensedExitCode = 77;

	/// <summary>Where the tool is: the explicitly configured, bundled or installed path. Null when
	/// even PATH lookup finds nothing.</summary>
	public string? Locate()
	{
		// A configured path takes precedence over every candidate, even when it does not exist.
		if (!string.IsNullOrWhiteSpace(_settings.Value.RcAstroPath))
		{
			// An explicitly chosen path never silently falls back to something else.
			return Exists(_settings.Value.RcAstroPath) ? _settings.Value.RcAstroPath : null;
		}

		// The first candidate that exists wins, so the order in DefaultCandidates is the search
		// priority.
		return Candidates().FirstOrDefault(Exists);
	}

	private static IEnumerable<string> DefaultCandidates()
	{
		// RC_ASTRO_CLI points at an install outside any default location.
		var fromEnvironment = Environment.GetEnvironmentVariable("RC_ASTRO_CLI");
		// The environment override is yielded as given, before the bundled copy and the install
		// locations.
		if (!string.IsNullOrEmpty(fromEnvironment)) yield return fromEnvironment!;

		// Bundled payload first, then the tools folder itself, then the platform's install location.
		var tool = Path.Combine(AppSettings.DefaultSystemPath, "tools", "optional", "rc-astro");
		var bundled = Path.Combine(tool, "program");
		var roots = OperatingSystem.IsWindows()
			? new[] { bundled, tool, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RC-Astro", "CLI") }
			: OperatingSystem.IsMacOS()
				? new[] { bundled, tool, "/Applications/RC-Astro/CLI" }
				// Linux containers and servers: bundled payload, tools folder, then /opt.
				: new[] { bundled, tool, "/opt/rc-astro" };
		// Each PATH directory is tried with every name in ExecutableNames, after all fixed roots.
		var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
		foreach (var dir in roots.Concat(onPath))
			foreach (var name in ExecutableNames)
				yield return Path.Combine(dir, name);
	}

	/// <summary>
	/// What is known right now: whether it is installed and which products the installed release
	/// has. <paramref name="live"/> also asks the licence servers; without it the last answer is
	/// returned for a short while, so frequent polling does not spawn the tool.
	/// </summary>
	public async Task<RcAstroStatus> GetStatusAsync(bool live, CancellationToken ct)
	{
		await _statusGate.WaitAsync(ct);
		try
		{
			// Without live, a reading taken less than StatusLifetime (15 s) ago is returned as it
			// is; a live call always runs the tool and refreshes the cache. Both paths hold
			// _statusGate, so concurrent pollers wait for one tool run instead of each spawning
			// their own.
			if (!live && _cached is { } hit && Now() - hit.At < StatusLifetime) return hit.Status;

			// An empty array, not null, asks for 'license --json' with no further arguments; null
			// keeps the reading to the state stored on this computer.
			var (status, _) = await ReadStatusAsync(licenseArguments: live ? Array.Empty<string>() : null, ct);
			_cached = (status, Now());

			return status;
		}
		finally
		{
			_statusGate.Release();
		}
	}

	/// <summary>Drop the cached answer (after an install, an update or an activation).</summary>
	public void ForgetStatus()
	{
		_cached = null;
	}

	/// <summary>
	/// Contacts RC-Astro's licence servers with a code from the user's account
	/// (rc-astro license &lt;code&gt;). Throws <see cref="ArgumentException"/> for a code that does
	/// not look the way RC-Astro issues them.
	/// </summary>
	public Task<RcAstroStatus> ActivateAsync(string code, CancellationToken ct)
	{
		var key = (code ?? "").Trim();
		if (!ActivationCode().IsMatch(key))
			throw new ArgumentException("Enter the activation code from your RC-Astro account, for example ABCD-EFGH.");

		return LicenseActionAsync([key], ct);
	}

	/// <summary>
	/// Activate one product of the installed tools by its key (rc-astro license --activate &lt;product&gt;).
	/// Throws <see cref="ArgumentException"/> for a product the installed tools do not list.
	/// </summary>
	public async Task<RcAstroStatus> ActivateProductAsync(string product, CancellationToken ct)
	{
		// The product must appear in the tool's own list; the cached answer is used so validation
		// does not spawn the tool again.
		var current = await GetStatusAsync(live: false, ct);
		var match = current.Product(product)
			?? throw new ArgumentException("The installed RC-Astro tools have no such product.");

		// match.Key is the tool's own spelling of the key, not the caller's text.
		return await LicenseActionAsync(["--activate", match.Key], ct);
	}

	/// <summary>Run one licence command and keep the reading it returns. A refusal is raised as an
	/// error after the reading has been cached.</summary>
	private async Task<RcAstroStatus> LicenseActionAsync(string[] arguments, CancellationToken ct)
	{
		await _statusGate.WaitAsync(ct);
		try
		{
			var (status, error) = await ReadStatusAsync(arguments, ct);
			// The reading is cached before the refusal is thrown, so a failed activation still
			// updates what the next status call shows.
			_cached = (status, Now());
			if (error != null) throw new InvalidOperationException(error);

			return status;
		}
		finally
		{
			_statusGate.Release();
		}
	}

	/// <summary>
	/// Parse 'rc-astro --json' into a status. When <paramref name="licenseArguments"/> is given and
	/// the tool is new enough, 'rc-astro license ... --json' is run as well and its licence report
	/// replaces the stored per-product state. The error is only returned when licence arguments
	/// were given.
	/// </summary>
	private async Task<(RcAstroStatus Status, string? Error)> ReadStatusAsync(string[]? licenseArguments, CancellationToken ct)
	{
		// Checked before looking for the executable, so a processor with no build is reported as
		// Unsupported rather than NotInstalled.
		if (!PlatformSupported())
			return (Unavailable("Unsupported", "RC-Astro publishes its tools for Windows, macOS and 64-bit Intel/AMD Linux only. There is no build for this computer's processor."),
				licenseArguments is { Length: > 0 } ? "RC-Astro's tools cannot run on this computer." : null);

		var exe = Locate();
		if (exe == null)
		{
			var none = string.IsNullOrWhiteSpace(_settings.Value.RcAstroPath)
				? "The RC-Astro tools are not installed on the computer IxvoRia runs on yet."
				: $"No RC-Astro tool was found at the configured path '{_settings.Value.RcAstroPath}'.";
			return (Unavailable("NotInstalled", none),
				licenseArguments is { Length: > 0 } ? "The RC-Astro command-line tools are not installed." : null);
		}

		var (exit, lines) = await CaptureAsync(exe, ["--json"], ProbeTimeout, ct);
		var document = TryDocument(lines);
		if (document is not { } root)
		{
			var message = $"The RC-Astro tool at '{exe}' did not describe its products (exit code {exit}). " +
				"It may be older than IxvoRia supports; run 'rc-astro update --install' in a terminal.";
			return (new RcAstroStatus("Error", message, exe, null, null, null, null, [], null, false, false, null),
				licenseArguments is { Length: > 0 } ? message : null);
		}

		// A document without schemaVersion counts as version 0 and is treated as predating
		// activation codes.
		var version = RcAstroEvent.Number(root, "schemaVersion") ?? 0;
		_schemaVersion = version;

		var cliVersion = RcAstroEvent.Text(root, "cliVersion");
		var accountUrl = RcAstroEvent.Text(root, "activationUrl") ?? AccountUrl;

		var email = AccountEmail(root);
		var products = new List<RcAstroProductStatus>();
		if (root.TryGetProperty("products", out var items) && items.ValueKind == System.Text.Json.JsonValueKind.Array)
		{
			foreach (var product in items.EnumerateArray())
			{
				var key = RcAstroEvent.Text(product, "key");
				// Entries without a key are skipped; the key is what every later lookup matches
				// on.
				if (string.IsNullOrEmpty(key)) continue;

				var (licensed, message, statusToken) = LicenseOf(product);
				// A product with no status token falls back to "activated" or "required" depending
				// on its valid flag.
				products.Add(new RcAstroProductStatus(key, RcAstroEvent.Text(product, "displayName") ?? RcAstroEvent.Text(product, "name") ?? key,
					statusToken ?? (licensed ? "activated" : "required"), licensed, message, false));
			}
		}

		// Tools below schema version 5 get the product list but never run 'license'; any licence
		// arguments are refused with an update instruction.
		if (version < 5)
		{
			var unsupported = new RcAstroStatus("Ready",
				"This version of the RC-Astro tools predates activation codes. Update it ('rc-astro update --install') to activate from here.",
				exe, cliVersion, version, email, accountUrl, products, null, false, false, null);

			return (unsupported,
				licenseArguments is { Length: > 0 } ? "This version of the RC-Astro tools cannot be activated from IxvoRia. Update it first: run 'rc-astro update --install' in a terminal." : null);
		}

		// The two false flags in the stored-state reading become true, true in the refreshed
		// status built after the licence servers answered.
		var local = new RcAstroStatus("Ready", null, exe, cliVersion, version, email, accountUrl, products, null, true, false, null);

		// Without licence arguments the state stored on this computer is the answer; with them,
		// 'license --json' asks the licence servers and prints a licence report.
		if (licenseArguments == null) return (local, null);

		var licenseRun = new List<string> { "license" };
		// Host arguments come right after 'license' and before the caller's arguments, with --json
		// always last.
		licenseRun.AddRange(HostArguments());
		licenseRun.AddRange(licenseArguments);
		licenseRun.Add("--json");

		var (licenseExit, licenseLines) = await CaptureAsync(exe, licenseRun, LicenseTimeout, ct);

		JsonElement? licenseSummary = null;
		string? licenseError = null;

		// Only the last licenseReport and the last error message with text are kept when the tool
		// prints several.
		foreach (var line in licenseLines)
			if (RcAstroEvent.TryParse(line) is { } m)
				if (m is { Kind: "info", Topic: "licenseReport" })
					licenseSummary = m.Json;
				else if (m.Kind == "error")
					licenseError = m.Text("message") ?? licenseError;

		if (licenseSummary is not { } summary)
		{
			var noAnswer = licenseError ?? $"RC-Astro's licence server did not answer (exit code {licenseExit}).";
			// Without a licence report, the stored state is still returned, with the failure
			// prefixed to its message.
			var stale = local with { Message = noAnswer + " The licence status stored on this computer is shown." };

			return (stale, licenseArguments is { Length: > 0 } ? noAnswer : null);
		}

		var reported = new List<RcAstroProductStatus>();
		if (summary.TryGetProperty("licenseStatus", out var reports) && reports.ValueKind == System.Text.Json.JsonValueKind.Array)
			foreach (var report in reports.EnumerateArray())
			{
				var key = RcAstroEvent.Text(report, "product");
				if (string.IsNullOrEmpty(key)) continue;

				var status = RcAstroEvent.Text(report, "status") ?? "required";
				// Keys match case-insensitively, so the report can reuse the stored name and
				// message for a product spelled differently.
				var known = products.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
				reported.Add(new RcAstroProductStatus(
					key,
					RcAstroEvent.Text(report, "name") ?? known?.Name ?? key,
					status,
					status is "permanent" or "activated" or "trial",
					RcAstroEvent.Text(report, "message") ?? known?.Message,
					RcAstroEvent.Text(report, "command") is { } command && command.StartsWith("rc-astro license --activate ", StringComparison.Ordinal) && !command.Contains('<')));
			}

		// Every product the tool knows appears, even one the licence report omitted.
		reported.AddRange(products.Where(p => reported.All(r => !string.Equals(r.Key, p.Key, StringComparison.OrdinalIgnoreCase))));

		RcAstroAttention? attention = null;
		if (summary.TryGetProperty("attention", out var block) && block.ValueKind == System.Text.Json.JsonValueKind.Object)
		{
			var message = RcAstroEvent.Text(block, "message");
			if (!string.IsNullOrEmpty(message))
				attention = new RcAstroAttention(RcAstroEvent.Text(block, "reason"), message, RcAstroEvent.Text(block, "command"));
		}

		var refreshed = new RcAstroStatus("Ready", null, exe, cliVersion, version,
			AccountEmail(summary),
			RcAstroEvent.Text(summary, "activationUrl") ?? accountUrl,
			reported, attention, true, true, RcAstroEvent.Text(summary, "computer"));

		// A failed licence command is explained by its own error, then by the attention message.
		var refusal = licenseExit == 0 ? null : licenseError ?? attention?.Message
			?? $"RC-Astro did not complete the activation (exit code {licenseExit}).";

		return (refreshed, licenseArguments is { Length: > 0 } ? refusal : null);
	}

	/// <summary>The e-mail address of the account the licence is tied to, for display.</summary>
	private static string? AccountEmail(JsonElement document)
	{
		if (!document.TryGetProperty("account", out var account) || account.ValueKind != System.Text.Json.JsonValueKind.Object)
			return null;

		return RcAstroEvent.Text(account, "email");
	}

	/// <summary>Whether one product is licensed, with the tool's message and status token for it.</summary>
	private static (bool Licensed, string? Message, string? StatusToken) LicenseOf(JsonElement product)
	{
		if (!product.TryGetProperty("license", out var license) || license.ValueKind != System.Text.Json.JsonValueKind.Object)
			return (false, null, null);

		// Only a JSON true counts as licensed; a string "true" or a missing flag does not.
		var valid = license.TryGetProperty("valid", out var flag) && flag.ValueKind == System.Text.Json.JsonValueKind.True;
		return (valid, RcAstroEvent.Text(license, "message"), RcAstroEvent.Text(license, "status"));
	}

	private static RcAstroStatus Unavailable(string state, string message) =>
		new(state, message, null, null, null, null, AccountUrl, [], null, false, false, null);

	/// <summary>
	/// The options schema for one product ('rc-astro &lt;product&gt; --json'). Throws
	/// <see cref="ArgumentException"/> (an unknown product) or <see cref="InvalidOperationException"/>
	/// (the tool is unavailable or did not describe the product).
	/// </summary>
	public async Task<RcAstroSchema> GetSchemaAsync(string product, CancellationToken ct)
	{
		// Checked before the product key, so a missing tool is reported even for a malformed name.
		var exe = Locate() ?? throw new InvalidOperationException("The RC-Astro command-line tools are not installed.");
		var key = ProductKey(product);

		// The tool's schema version decides whether '--host' is passed, so read it first.
		if (_schemaVersion == null)
			await GetStatusAsync(live: false, ct);

		var arguments = new List<string> { key };
		arguments.AddRange(HostArguments());
		arguments.Add("--json");

		var (exit, lines) = await CaptureAsync(exe, arguments, ProbeTimeout, ct);
		var document = TryDocument(lines);
		if (document is not { } root)
			throw new InvalidOperationException($"rc-astro did not describe '{key}' (exit code {exit}).");

		return RcAstroSchema.Parse(root, key);
	}

	/// <summary>
	/// Run one product to completion, streaming progress and log lines through
	/// <paramref name="log"/>. Writes the result to <paramref name="output"/> (passed as -o, with
	/// --overwrite so a re-run is deterministic); <paramref name="depth"/> is passed as --depth.
	/// Throws <see cref="RcAstroNotLicensedException"/> when the product needs an activation,
	/// <see cref="ArgumentException"/> for inputs the schema rejects, and
	/// <see cref="InvalidOperationException"/> when the tool fails.
	/// </summary>
	public async Task RunAsync(string product, string input, string output, string depth, RcAstroToolOptions options,
		Func<string, Task> log, CancellationToken ct)
	{
		var exe = Locate() ?? throw new InvalidOperationException("The RC-Astro command-line tools are not installed.");
		var schema = await GetSchemaAsync(product, ct);
		// Only an explicit false stops the run; an unknown licence state (null) lets the tool
		// decide, and exit 77 is caught after the run.
		if (schema.Licensed == false)
			throw new RcAstroNotLicensedException(NotLicensed(schema.Name, schema.LicenseMessage));

		var parameters = RcAstroArguments.Build(schema, options.Values, options.Mode);
		var arguments = new List<string> { schema.Key };
		arguments.AddRange(HostArguments());
		// Options and the input follow the fixed switches, and the input path is always the last
		// argument.
		arguments.AddRange(["-o", output, "--overwrite", "--depth", depth, "--json"]);
		arguments.AddRange(parameters);
		arguments.Add(input);

		// One run at a time.
		await _runGate.WaitAsync(ct);
		try
		{
			// Logs only the product options, not the output path or the fixed switches.
			await log($"{schema.Name}: {string.Join(' ', parameters)}");

			var errors = new List<string>();
			// -1 lets the very first progress event, even 0%, be logged.
			var lastDecile = -1;

			async Task OnLine(string line)
			{
				if (RcAstroEvent.TryParse(line) is not { } message)
				{
					// Lines that are not JSON events still count as errors when they start with
					// 'error:', so a plain-text failure is not mistaken for a crash.
					if (line.TrimStart().StartsWith("error:", StringComparison.OrdinalIgnoreCase))
						errors.Add(line.Trim()["error:".Length..].Trim());
					return;
				}

				switch (message.Kind)
				{
					case "progress":
						if (message.Number("done") is { } done)
						{
							// Progress is logged once per tenth: done 57.3 gives decile 5 and logs
							// "50%"; values outside 0–100 are clamped first, so 150 logs 100%.
							var decile = (int)(Math.Clamp(done, 0, 100) / 10);
							if (decile > lastDecile)
							{
								lastDecile = decile;
								await log($"{schema.Name}: {decile * 10}%");
							}
						}
						break;

					case "status":
						if (message.Text("phase") is { Length: > 0 } phase)
							await log(schema.Name + ": " + phase switch
							{
								"initializing" => "loading the model",
								"saving" => "saving",
								"complete" => "done",
								_ => message.Text("message") ?? phase,
							});
						break;

					case "warning":
						if (message.Text("message") is { Length: > 0 } warning)
							await log(schema.Name + " warning: " + warning);
						break;

					case "error":
						if (message.Text("message") is { Length: > 0 } failure)
						{
							errors.Add(failure);
							await log(schema.Name + " error: " + failure);
						}
						break;

					case "info" when message.Topic == "device":
						await log(schema.Name + ": using " + DescribeDevice(message));
						break;

					case "info" when message.Topic == "license" && message.Text("message") is { Length: > 0 } licence:
						await log(schema.Name + ": " + licence);
						break;

					// downloadStatus is bound only after the status has matched one of the two
					// values, so the conditional below sees one of them.
					case "info" when message.Topic == "modelDownload" && message.Text("status")
						is "downloading" or "downloaded" && message.Text("status") is var downloadStatus:
						await log(downloadStatus == "downloading"
							? schema.Name + ": downloading its model (" + message.Text("file")
								+ ") before the first run…"
							: schema.Name + ": model downloaded.");
						break;

					case "info" when message.Topic == "update"
						&& message.Text("new") is { Length: > 0 } newer:
						await log("A newer version of the RC-Astro tools (" + newer
							+ ") is available: run 'rc-astro update --install' in a terminal.");
						break;
				}
			}

			// A run that crashes without explaining itself is tried once more in a fresh process;
			// a second crash is reported with the manual switch to the CPU.
			var attempt = 1;
			int exit;
			while (true)
			{
				// Output still present from the failed attempt must not be mistaken for success.
				File.Delete(output);
				// Errors and progress are reset so the retry's outcome is judged on its own output
				// only.
				errors.Clear();
				lastDecile = -1;

				exit = await _process.RunAsync(exe, arguments, Path.GetDirectoryName(exe), OnLine, OnLine, RunTimeout, ct,
					ToolEnvironment());

				// A run that exited with an explanation is a deliberate refusal, never a crash.
				if (!Crashed(exit) || errors.Count > 0) break;

				if (attempt == 2)
					throw new InvalidOperationException($"{schema.Name} stopped unexpectedly twice (exit code {exit}). If this keeps happening, " +
						"switch the RC-Astro tools to the CPU: run 'rc-astro --device-default cpu' in a terminal.");

				await log($"{schema.Name} stopped unexpectedly (exit code {exit}); trying once more.");
				attempt++;
			}

			var last = errors.LastOrDefault();
			// Exit 77 means not licensed whatever was printed; other failures count only if the
			// last error message says so.
			if (exit == NotLicensedExitCode || (exit != 0 && last != null && SaysNotLicensed(last)))
				throw new RcAstroNotLicensedException(NotLicensed(schema.Name, last));

			if (exit != 0)
				throw new InvalidOperationException($"{schema.Name} failed (exit code {exit})" + (last == null ? "." : ": " + last));

			// A zero exit is not enough; the output file must exist too.
			if (!File.Exists(output))
				throw new InvalidOperationException($"{schema.Name} finished without writing its result.");
		}
		finally
		{
			_runGate.Release();
		}
	}

	/// <summary>How the tool named the device or provider it used ("using CUDA (GeForce RTX 3070)").</summary>
	private static string DescribeDevice(RcAstroEvent message)
	{
		var accelerator = (message.Text("device") ?? "").ToUpperInvariant();
		// ToUpperInvariant turns "cuda" into "CUDA"; a missing device still gives readable text.
		if (accelerator.Length == 0) accelerator = "an unnamed device";
		var provider = message.Text("name") is { Length: > 0 } name ? name : message.Text("provider");
		// The provider is appended only when it differs from the device name, so "CUDA (CUDA)" is
		// never produced.
		return !string.IsNullOrEmpty(provider)
			&& !string.Equals(provider, accelerator, StringComparison.OrdinalIgnoreCase)
			? accelerator + " (" + provider + ")"
			: accelerator;
	}

	/// <summary>Whether an exit status means the process crashed (a signal or a negative status).</summary>
	internal static bool Crashed(int exit) => exit > 128 || exit < 0;

	/// <summary>Whether an error line from the tool says the product needs a licence.</summary>
	private static bool SaysNotLicensed(string text) =>
		new[] { "license is required", "requires a license", "license required", "not licensed", "no licensed" }
			.Any(phrase => text.Contains(phrase, StringComparison.OrdinalIgnoreCase));

	/// <summary>'--host' is only passed to tools whose schema version understands it.</summary>
	private IEnumerable<string> HostArguments() =>
		_schemaVersion is >= 6 ? ["--host", HostName] : [];

	private static string NotLicensed(string name, string? detail) =>
		name + " is not licensed on this computer. Activate it under Settings → RC-Astro tools, then run again." + (string.IsNullOrWhiteSpace(detail) ? "" : " (" + detail.Trim() + ")");

	private static string ProductKey(string product)
	{
		// The key is lower-cased before matching, so "NoiseX" becomes "noisex" and passes the
		// pattern.
		var key = (product ?? "").Trim().ToLowerInvariant();
		if (!ProductName().IsMatch(key)) throw new ArgumentException("Unknown RC-Astro product.");
		return key;
	}

	/// <summary>
	/// The environment rc-astro is run with in a container: a home directory inside IxvoRia's own
	/// system path, so the tool has somewhere writable for its state. Outside containers the
	/// inherited environment is used unchanged.
	/// </summary>
	internal static IReadOnlyDictionary<string, string>? ProcessEnvironment()
	{
		// Null tells the process runner to keep the inherited environment.
		if (!RuntimeEnvironment.IsContainer) return null;

		var home = Path.Combine(AppSettings.DefaultSystemPath, "tools", "optional", "rc-astro", "home");
		// A directory that cannot be created falls back to the inherited environment.
		try { Directory.CreateDirectory(home); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}

		return new Dictionary<string, string>
		{
			["HOME"] = home,
			["XDG_CONFIG_HOME"] = Path.Combine(home, ".config"),
			["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share"),
			["XDG_CACHE_HOME"] = Path.Combine(home, ".cache"),
		};
	}

	private async Task<(int ExitCode, List<string> Lines)> CaptureAsync(string exe, IReadOnlyList<string> arguments,
		TimeSpan timeout, CancellationToken ct)
	{
		var lines = new List<string>();
		try
		{
			// Only standard output is captured; standard error is passed as null.
			var exit = await _process.RunAsync(exe, arguments, Path.GetDirectoryName(exe),
				line => { lines.Add(line); return Task.CompletedTask; }, null, timeout, ct, ToolEnvironment());

			return (exit, lines);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// A tool that cannot be started is reported as a failed run, not thrown.
			_logger.Log(LogLevel.Warning, ex, "rc-astro {Arguments} could not be run",
				string.Join(' ', arguments.Take(2)));

			// Lines read before the failure are still returned, so TryDocument may still find an
			// object in them.
			return (-1, lines);
		}
	}

	/// <summary>
	/// The first JSON object in the transcript: the whole output first, then each line that
	/// starts with '{'.
	/// </summary>
	private static JsonElement? TryDocument(List<string> lines)
	{
		// The whole output is tried first, so a multi-line object parses; lines starting with '{'
		// then cover an object on one line among other text.
		foreach (var candidate in new[] { string.Join('\n', lines) }
			.Concat(lines.Where(l => l.TrimStart().StartsWith('{'))))
		{
			var start = candidate.IndexOf('{');
			if (start < 0) continue;

			try
			{
				// Clone is needed because the JsonDocument is disposed when this block ends, which
				// would invalidate its RootElement.
				using var parsed = JsonDocument.Parse(candidate[start..]);
				if (parsed.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
					return parsed.RootElement.Clone();
			}
			catch (JsonException)
			{
			}
		}

		return null;
	}

	/// <summary>
	/// Allows 3 to 40 characters of letters, digits, spaces and hyphens, not starting with a space
	/// or hyphen; "ABCD-EFGH" passes.
	/// </summary>
	[GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 -]{2,39}$")]
	private static partial Regex ActivationCode();

	/// <summary>
	/// A lower-case letter followed by 1 to 15 lower-case letters or digits, so the key can never
	/// look like a switch or a path.
	/// </summary>
	[GeneratedRegex("^[a-z][a-z0-9]{1,15}$")]
	private static partial Regex ProductName();
}
