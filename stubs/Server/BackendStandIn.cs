// Stand-in for the broker backend the app talks to; not the real server.
// Public entry point (in-process start for tests / host programs), Main, token handling and small JSON helpers.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace DorlaZo.StandIn.Server;

public static class BackendStandIn
{
	/// <summary>Access-token lifetime given to servers started from now on (env DORLAZO_STANDIN_ACCESS_TOKEN_SECONDS, default 900 s).
	/// A running server can be changed through <see cref="RunningBackend.AccessTokenLifetime"/>.</summary>
	public static TimeSpan DefaultAccessTokenLifetime { get; set; } = TimeSpan.FromSeconds(EnvInt("DORLAZO_STANDIN_ACCESS_TOKEN_SECONDS", 900));
	/// <summary>Quote tick period (env DORLAZO_STANDIN_TICK_MS, default 1000 ms).</summary>
	public static TimeSpan DefaultTickInterval { get; set; } = TimeSpan.FromMilliseconds(EnvInt("DORLAZO_STANDIN_TICK_MS", 1000));

	// Explicit reflection resolver: keeps working inside hosts that switch reflection-based JSON off by default.
	internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

	static int EnvInt(string name, int def) => int.TryParse(Environment.GetEnvironmentVariable(name), out var v) && v > 0 ? v : def;

	/// <summary>Starts the stand-in on 127.0.0.1 (port 0 = any free port) seeded from seed.json (or <paramref name="seedPath"/>).</summary>
	public static async Task<RunningBackend> StartAsync(int port = 0, string? seedPath = null)
	{
		var state = new State(LoadSeed(seedPath));
		var b = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = AppContext.BaseDirectory });
		b.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));
		b.Logging.SetMinimumLevel(LogLevel.Warning);
		b.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(3));
		b.Services.AddSingleton<IHostLifetime, QuietLifetime>(); // leave Ctrl+C / SIGTERM to the host process
		b.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.IncludeFields = true; o.SerializerOptions.TypeInfoResolverChain.Add(new DefaultJsonTypeInfoResolver()); });
		var app = b.Build();
		state.Stopping = app.Lifetime.ApplicationStopping;
		app.UseWebSockets();
		// Every non-socket request runs alone against the in-memory state.
		app.Use(async (ctx, next) =>
		{
			if (ctx.Request.Path.StartsWithSegments("/hubs")) { await next(); return; }
			await state.Gate.WaitAsync();
			try { await next(); } finally { state.Gate.Release(); }
		});
		Api.Map(app, state); Social.Map(app, state); Hubs.Map(app, state);
		await app.StartAsync();
		state.StartTicker();
		return new RunningBackend(app, state, "http://127.0.0.1:" + new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port);
	}

	static string LoadSeed(string? path)
	{
		path ??= Path.Combine(AppContext.BaseDirectory, "seed.json");
		if (File.Exists(path)) return File.ReadAllText(path);
		using var s = typeof(BackendStandIn).Assembly.GetManifestResourceStream("seed.json")
			?? throw new FileNotFoundException("seed.json not found", path);
		return new StreamReader(s).ReadToEnd();
	}
}

/// <summary>A started stand-in server. Dispose to stop it.</summary>
public sealed class RunningBackend : IAsyncDisposable
{
	readonly WebApplication _app;
	internal readonly State S;
	internal RunningBackend(WebApplication app, State s, string url) { _app = app; S = s; BaseUrl = url; }

	/// <summary>e.g. "http://127.0.0.1:43123" (no trailing slash).</summary>
	public string BaseUrl { get; }
	public TimeSpan AccessTokenLifetime { get => S.AccessLife; set => S.AccessLife = value; }
	public TimeSpan RefreshTokenLifetime { get => S.RefreshLife; set => S.RefreshLife = value; }

	/// <summary>Moves a symbol's bid (ask follows at the symbol spread) and runs stops, pending orders and alerts at once.</summary>
	public void SetPrice(string symbol, double bid) => Locked(() => S.SetPrice(symbol, bid));
	/// <summary>The last code "mailed" to this address (registration / password reset), or null.</summary>
	public string? LastMailCode(string email) { string? c = null; Locked(() => c = S.Outbox.LastOrDefault(m => m.Email.Equals(email, StringComparison.OrdinalIgnoreCase))?.Code); return c; }
	/// <summary>Charges accrued copy-trading fees (followers pay masters) and writes fee statements.</summary>
	public void SettleCopyFees() => Locked(S.SettleFees);

	void Locked(Action a) { S.Gate.Wait(); try { a(); } finally { S.Gate.Release(); } }

	public async ValueTask DisposeAsync()
	{
		S.StopTicker();
		try { await _app.StopAsync(); } catch { }
		await _app.DisposeAsync();
	}
}

sealed class QuietLifetime : IHostLifetime
{
	public Task WaitForStartAsync(CancellationToken ct) => Task.CompletedTask;
	public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}

static class Program
{
	// dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080   (also --port N, --seed path)
	static async Task<int> Main(string[] args)
	{
		int port = 5080; string? seed = null;
		for (int i = 0; i < args.Length; i++)
		{
			string a = args[i], v = a.Contains('=') ? a[(a.IndexOf('=') + 1)..] : (i + 1 < args.Length ? args[i + 1] : "");
			if (a.StartsWith("--urls")) { if (Uri.TryCreate(v.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var u)) port = u.Port; }
			else if (a.StartsWith("--port")) int.TryParse(v, out port);
			else if (a.StartsWith("--seed")) seed = v;
		}
		await using var b = await BackendStandIn.StartAsync(port, seed);
		Console.WriteLine($"DorlaZo backend stand-in (not the real server) listening on {b.BaseUrl}");
		var done = new TaskCompletionSource();
		Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
		using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; done.TrySetResult(); });
		await done.Task;
		return 0;
	}
}

/// <summary>JWT-shaped HS256 tokens: payload {sub:"&lt;login&gt;", sid, iat, exp}; refresh tokens are opaque and rotate.</summary>
static class Auth
{
	static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
	static byte[] UnB64(string s) { s = s.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=')); }
	public static string Random(int n) => B64(RandomNumberGenerator.GetBytes(n));

	public static object Session(State S, Acct a)
	{
		var sid = Random(12); var refresh = Random(32);
		S.Sessions[sid] = new Session { Login = a.Login, RefreshExp = DateTime.UtcNow + S.RefreshLife };
		S.RefreshIdx[refresh] = sid;
		return new { accessToken = Jwt(S, a.Login, sid), refreshToken = refresh, tokenType = "Bearer", expiresIn = (int)S.AccessLife.TotalSeconds, account = S.AcctDto(a), email = a.Email };
	}

	public static string Jwt(State S, long login, string sid)
	{
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var h = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
		var p = B64(JsonSerializer.SerializeToUtf8Bytes(new { sub = login.ToString(), sid, iat = now, exp = now + (long)Math.Max(1, S.AccessLife.TotalSeconds), iss = "dorlazo-standin" }, BackendStandIn.Json));
		return h + "." + p + "." + B64(HMACSHA256.HashData(S.Key, Encoding.ASCII.GetBytes(h + "." + p)));
	}

	/// <summary>Account behind a valid, unexpired access token of a live session; null otherwise.</summary>
	public static Acct? Check(State S, string? token)
	{
		try
		{
			var parts = (token ?? "").Split('.');
			if (parts.Length != 3) return null;
			var sig = HMACSHA256.HashData(S.Key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
			if (!CryptographicOperations.FixedTimeEquals(sig, UnB64(parts[2]))) return null;
			using var doc = JsonDocument.Parse(UnB64(parts[1]));
			var r = doc.RootElement;
			if (r.GetProperty("exp").GetInt64() <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return null;
			if (!S.Sessions.TryGetValue(r.GetProperty("sid").GetString()!, out var ses) || ses.Revoked) return null;
			return long.TryParse(r.GetProperty("sub").GetString(), out var login) && login == ses.Login && S.Accts.TryGetValue(login, out var a) ? a : null;
		}
		catch { return null; }
	}

	public static string? Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is { } h && h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;

	public static Acct Me(HttpContext c) => (Acct)c.Items["me"]!;

	/// <summary>401 unless the bearer token is good; stores the account for <see cref="Me"/>.</summary>
	public static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> Filter(State S) => async (ctx, next) =>
	{
		var a = Check(S, Bearer(ctx.HttpContext));
		if (a == null) { ctx.HttpContext.Response.Headers.WWWAuthenticate = "Bearer"; return J.Err(401, "Not signed in or the session has expired"); }
		ctx.HttpContext.Items["me"] = a;
		return await next(ctx);
	};

	// RFC 6238 TOTP (SHA-1, 30 s, 6 digits), +-1 step.
	public static bool Totp(string base32, string code)
	{
		var key = Base32(base32); var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
		for (long s = step - 1; s <= step + 1; s++)
		{
			var msg = BitConverter.GetBytes(s); if (BitConverter.IsLittleEndian) Array.Reverse(msg);
			var h = HMACSHA1.HashData(key, msg); int o = h[^1] & 15;
			int v = ((h[o] & 0x7f) << 24 | h[o + 1] << 16 | h[o + 2] << 8 | h[o + 3]) % 1_000_000;
			if (v.ToString("D6") == code.Trim()) return true;
		}
		return false;
	}
	const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
	public static string NewBase32() { var sb = new StringBuilder(); int buf = 0, n = 0; foreach (var x in RandomNumberGenerator.GetBytes(20)) { buf = buf << 8 | x; n += 8; while (n >= 5) { sb.Append(B32[buf >> (n - 5) & 31]); n -= 5; } } return sb.ToString(); }
	static byte[] Base32(string s) { var bits = new List<byte>(); int buf = 0, n = 0; foreach (var ch in s.ToUpperInvariant()) { int v = B32.IndexOf(ch); if (v < 0) continue; buf = buf << 5 | v; n += 5; if (n >= 8) { bits.Add((byte)(buf >> (n - 8))); n -= 8; } } return bits.ToArray(); }
}

/// <summary>Lenient, case-insensitive reads from request JSON, and answer helpers.</summary>
static class J
{
	public static async Task<JsonElement> Body(HttpContext c) { try { return (await JsonDocument.ParseAsync(c.Request.Body)).RootElement; } catch { return default; } }
	public static JsonElement? P(JsonElement e, string name) =>
		e.ValueKind == JsonValueKind.Object && e.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { Value.ValueKind: not JsonValueKind.Undefined } p ? p.Value : null;
	static IEnumerable<JsonElement> All(JsonElement e, string[] names) => names.Select(n => P(e, n)).OfType<JsonElement>();
	public static string? Str(JsonElement e, params string[] names) =>
		All(e, names).Where(v => v.ValueKind is JsonValueKind.String or JsonValueKind.Number).Select(v => v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()).FirstOrDefault();
	public static double? Num(JsonElement e, params string[] names) => All(e, names).Select(v => v.ValueKind == JsonValueKind.Number ? v.GetDouble()
		: v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : (double?)null).FirstOrDefault(d => d != null);
	public static long? Long(JsonElement e, params string[] names) => (long?)Num(e, names);
	public static bool? Bool(JsonElement e, params string[] names) => All(e, names).Select(v => v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean()
		: bool.TryParse(v.ValueKind == JsonValueKind.String ? v.GetString() : null, out var b) ? b : (bool?)null).FirstOrDefault(b => b != null);
	public static bool Has(JsonElement e, string name) => P(e, name) is { ValueKind: not JsonValueKind.Null };
	/// <summary>Problem-style error; carries both "detail" (ProblemDetails readers) and "message".</summary>
	public static IResult Err(int status, string msg) => Results.Json(new { title = msg, status, detail = msg, message = msg }, statusCode: status);
	public static IResult Ok(object? o, int code = 200) => Results.Json(o, statusCode: code);
	public static long Ms(DateTime t) => new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
	public static double R2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero) + 0.0; // + 0.0 turns -0 into 0
}
