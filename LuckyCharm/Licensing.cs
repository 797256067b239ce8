using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LuckyCharm;

// The whole desktop license flow: sign in through Firebase, send the durable login to the
// active device, then prove that the device is still the active one every ten minutes.
public sealed class Licensing
{
	public bool Active { get; private set; }
	public bool Busy { get; private set; }
	public string Email { get; private set; } = "";
	public string Message { get; private set; } = "Sign in with your verified purchase email.";
	/// <summary>
	/// Requires the public key too, because without it no license could ever validate.
	/// </summary>
	public bool Configured => Config.apiBase.StartsWith("https://")
		&& !string.IsNullOrEmpty(Config.firebaseAPIKey)
		&& !string.IsNullOrEmpty(Config.licensePublicKey);
	public event Action? Changed;

	public ServiceConfig Config { get; } = JsonSerializer.Deserialize<ServiceConfig>(
		File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ServiceConfig.json")))!;

	/// <summary>
	/// Monotonic seconds, so changing the system clock cannot skip or delay a check.
	/// </summary>
	private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
	private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
	private string token = "";
	private string refresh = "";
	private double nextCheck;
	private readonly string device = DeviceId();
	private int revision;

	public Licensing()
	{
		// The cached license makes the app active at startup without any network call. A missing
		// or undecryptable file simply leaves it inactive.
		if (Read("activation.dat") is string cached && License.Valid(cached, device, Config.licensePublicKey ?? ""))
		{
			Active = true;
			Message = "Active on this PC. All desktop updates included.";
		}
	}

	private void State(bool active, string? message = null)
	{
		Active = active;
		if (message != null) Message = message;
		Changed?.Invoke();
	}
	private void Deactivate()
	{
		File.Delete(FileIn("activation.dat"));
		State(false);
	}
	/// <summary>
	/// Error text from Post is the server or account service code, so matching it against Revoking
	/// decides whether the stored license is dropped.
	/// </summary>
	private void Handle(Exception e)
	{
		if (Revoking.Contains(e.Message))
		{
			Deactivate();
			State(false, Friendly(e.Message));
		}
		else if (!Active) State(false, e.Message);
		// An already-active device keeps its valid license through a transient error.
	}

	private static string Friendly(string code) => code switch
	{
		      "device_in_use" => "Lucky Charm is signed in on another computer. Sign out there first, then sign in here.",
		     "session_moved" => "This computer was signed out. Sign in again to continue.",
		  "purchase_required" => "No active purchase found. Complete or recover your purchase on the website.",
		_ => code,
	};

	public async Task<JsonElement> Post(string url, object body, bool authorized = false, bool form = false)
	{
		using HttpRequestMessage request = new(HttpMethod.Post, url)
		{
			Content = form
				? new FormUrlEncodedContent((Dictionary<string, string>)body)
				: JsonContent.Create(body),
		};
		if (authorized) request.Headers.Authorization = new("Bearer", token);
		using var response = await http.SendAsync(request);
		var value = await response.Content.ReadFromJsonAsync<JsonElement>();
		// The JSON "error" value becomes the exception message, which Handle and Friendly match as
		// a code.
		if (!response.IsSuccessStatusCode)
			throw new InvalidOperationException(value.TryGetProperty("error", out var code) ? code.ToString() : "Please try again.");
		return value;
	}

	public async Task SignIn(string email, string password)
	{
		if (Busy) return;
		Busy = true;
		// A sign-in replaces whatever was signed in and ends any refresh still in flight.
		int generation = ++revision;
		Deactivate();
		try
		{
			if (!Configured) throw new InvalidOperationException("Account service is not configured for this build.");
			var signIn = await Post("https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key="
				+ Config.firebaseAPIKey, new { email, password, returnSecureToken = true });
			if (generation != revision) return;
			token = signIn.GetProperty("idToken").GetString()!;
			refresh = signIn.GetProperty("refreshToken").GetString()!;
			SaveToken();
			Email = email;
			await Verify();
			await Post(Config.apiBase + "/claim", new { }, authorized: true);
			await Activate();
		}
		catch (Exception e) { State(false, e.Message); }
		finally { Busy = false; Changed?.Invoke(); }
	}

	// emailVerified is believed only from the account service's lookup with the account's own sign-in token.
	private async Task Verify()
	{
		var lookup = await Post("https://identitytoolkit.googleapis.com/v1/accounts:lookup?key="
			+ Config.firebaseAPIKey, new { idToken = token });
		var user = lookup.GetProperty("users")[0];
		if (!user.GetProperty("emailVerified").GetBoolean())
			throw new InvalidOperationException("Verify your email on the website, then retry.");
		Email = user.GetProperty("email").GetString()!;
	}

	// Fresh login token for continuing an account session. This calls Google directly; the server
	// still checks the account, email, and purchase when Activate uses it.
	private async Task Refresh()
	{
		int generation = revision;
		var result = await Post("https://securetoken.googleapis.com/v1/token?key=" + Config.firebaseAPIKey, new Dictionary<string, string>()
		{
			["grant_type"] = "refresh_token",
			["refresh_token"] = refresh,
		}, form: true);
		// A sign-in or sign-out happened during the request, so these tokens belong to an old
		// session and must not overwrite the current ones or be saved.
		if (generation != revision) throw new OperationCanceledException();
		token = result.GetProperty("id_token").GetString()!;
		refresh = result.GetProperty("refresh_token").GetString()!;
		SaveToken();
	}

	// Startup, and the same single-flight continuation as every ten minutes.
	public async Task Resume()
	{
		if (Busy || !Configured) return;
		Busy = true;
		// Back off either way: a device shown as in use waits the full interval until it is clicked.
		nextCheck = Now + 600;
		try
		{
			if (refresh == "")
			{
				refresh = Read("credentials.dat") ?? "";
				if (refresh == "") return;
			}
			await Refresh(); await Verify(); await Post(Config.apiBase + "/claim", new { }, authorized: true); await Activate();
		}
		catch (Exception e) { Handle(e); }
		finally { Busy = false; Changed?.Invoke(); }
	}

	// First activation, and reclaiming this device after the backup lease took it.
	public async Task Activate()
	{
		if (token == "") return;
		int generation = revision;
		try
		{
			var result = await Post(Config.apiBase + "/activate", new { session_id = device, name = Environment.MachineName }, authorized: true);
			// Ignore the reply if the user signed in or out while it was in flight.
			if (generation != revision) return;
			// The license must name this device and pass the signature check before the device
			// counts as active.
			if (result.GetProperty("sessionId").GetString() != device || !Keep(result)) throw new InvalidOperationException("Invalid license response.");
			State(true, "Active on this PC. All desktop updates included.");
		}
		catch (Exception e) { if (generation == revision) Handle(e); }
	}

	// Every ten minutes: sign-in still verified, this device still the active one.
	public async Task Tick()
	{
		if (Busy || refresh == "" || Now < nextCheck) return;
		nextCheck = Now + 600;
		// Resume sets Busy itself and would return at once if Busy were set here first.
		if (!Active) { await Resume(); return; }
		Busy = true;
		int generation = revision;
		try
		{
			await Refresh();
			var result = await Post(Config.apiBase + "/heartbeat", new { session_id = device }, authorized: true);
			// The heartbeat only refreshes the stored license. A reply without a valid one leaves
			// Active unchanged.
			if (generation == revision) Keep(result);
		}
		catch (Exception e) { if (generation == revision) Handle(e); }
		finally { Busy = false; }
	}

	private bool Keep(JsonElement result)
	{
		// Only a license that validates for this device and public key is written to disk, so the
		// constructor can trust the cached copy.
		if (result.TryGetProperty("license", out var value) && value.GetString() is string license
			&& License.Valid(license, device, Config.licensePublicKey ?? ""))
		{
			Write("activation.dat", license);
			return true;
		}
		return false;
	}
	// End this device's session and sign out, so the account is signed out wherever it was.
	public async Task SignOut()
	{
		// Incremented before awaiting release, so replies arriving later are ignored.
		revision++;
		Deactivate();
		// Release needs a current token. A failed release still ends the local sign-in.
		if (token != "") try { await Post(Config.apiBase + "/release", new { session_id = device }, authorized: true); } catch { }
		token = refresh = Email = "";
		File.Delete(FileIn("credentials.dat"));
		State(false, "Signed out. Your local collection is safe.");
	}

	// On uninstall, release this device's session with the stored sign-in, if there is one.
	public async Task ReleaseForUninstall()
	{
		try
		{
			refresh = Read("credentials.dat") ?? "";
			// A fresh token is needed for SignOut to call release. If the refresh fails, SignOut
			// still clears the local files.
			if (refresh != "") await Refresh();
		}
		catch { }
		await SignOut();
	}

	public async Task Reset(string email)
	{
		try
		{
			await Post("https://identitytoolkit.googleapis.com/v1/accounts:sendOobCode?key=" + Config.firebaseAPIKey, new { requestType = "PASSWORD_RESET", email });
			// The same message is shown whether or not the account exists.
			Message = "If an account exists, a reset email is on its way.";
		}
		catch (Exception e) { Message = e.Message; }
		Changed?.Invoke();
	}

	// The refreshable account token; the per-minute ID token stays in memory only.
	private void SaveToken() => Write("credentials.dat", refresh);
	private static string FileIn(string name) => Path.Combine(Model.DirectoryPath, name);

	// Stored values are encrypted for the current Windows user.
	private static void Write(string name, string value)
	{
		Directory.CreateDirectory(Model.DirectoryPath);
		string file = FileIn(name);
		// Writing to a temporary file and then replacing the target means a crash never leaves a
		// half-written file.
		File.WriteAllBytes(file + ".tmp", ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
		File.Move(file + ".tmp", file, true);
	}
	private static string? Read(string name)
	{
		// A missing file or one encrypted for another Windows user reads as null, not as an error.
		try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FileIn(name)), null, DataProtectionScope.CurrentUser)); }
		catch (Exception e) when (e is IOException || e is CryptographicException) { return null; }
	}

	private static string DeviceId()
	{
		string file = FileIn("device.id");
		try
		{
			string old = File.ReadAllText(file).Trim();
			// An id that is shorter, unreadable or missing is replaced, which makes this PC appear
			// as a new device to the server.
			if (old.Length >= 8) return old;
		}
		catch (IOException) { }
		string id = Guid.NewGuid().ToString();
		Directory.CreateDirectory(Model.DirectoryPath);
		File.WriteAllText(file, id);
		return id;
	}

	private static readonly HashSet<string> Revoking = ["session_moved", "device_in_use", "purchase_required", "sign_in_required", "USER_DISABLED", "USER_NOT_FOUND", "INVALID_REFRESH_TOKEN", "TOKEN_EXPIRED"];
}
