/*
 * Decides whether the add-in runs as Pro or Lite, and stores the licence record as JSON in the
 * user's application-data folder. Current works out the state the first time it is read, under a
 * lock. Offline keys are checked for signature, plan, machine binding and expiry. Online keys are
 * checked against their cached status, their expiry and a 14-day grace period since the last
 * server check. Activate, Deactivate and the background RefreshOnlineAsync all go through Apply,
 * which updates the cached record and state together, writes the file and raises Changed.
 * LicenseFormat builds and verifies the three-part offline key.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InvExport;

/// <summary>
/// Pro licence handling for the compiled add-in.
///
/// Two key formats are understood, and the licence can be changed through Settings → License:
///   IET1.…    an offline key signed by the seller, optionally bound to one computer (cannot be forged).
///   anything else   a Polar.sh license key that must be activated online and re-validated every so often.
/// </summary>
internal static class License
{
    /// <summary>Polar organisation that issues the online keys. Copy the "Organization ID" from polar.sh → Settings → General.</summary>
    public const string PolarOrganizationId = "<polar-organization-id>";

    /// <summary>Where the Lite user can buy Pro (shown in prompts). Leave empty to offer only offline keys.</summary>
    public const string BuyUrl = "https://buy.polar.sh/<checkout-link-id>";

    /// <summary>Polar public API (customer-portal licence endpoints; no secret token is needed on the client).</summary>
    public const string PolarApi = "https://api.polar.sh";

    /// <summary>How long a Pro licence keeps working while the server cannot be reached.</summary>
    public const int GraceDays = 14;

    /// <summary>Ribbon code asks this to open its licence dialog.</summary>
    public static Action? OpenLicensePage;

    /// <summary>
    /// Cached evaluation result; null means it has not been computed yet. Apply replaces it, and
    /// Current fills it on first read.
    /// </summary>
    private static LicenseState? _state;
    /// <summary>
    /// Last record passed to Apply or loaded from disk. It stays null until one of those happens,
    /// so readers fall back to LoadStored.
    /// </summary>
    private static StoredLicense? _stored;

    /// <summary>
    /// Raised after every Apply, on whatever thread called Apply, which is a thread-pool thread
    /// when RefreshOnlineAsync triggers it.
    /// </summary>
    public static event Action? Changed;

    /// <summary>What Lite users are limited to, for the comparison text.</summary>
    public const int LiteMaxFiles = 10;

    /// <summary>
    /// Comparison text for Lite users; the file limit comes from LiteMaxFiles, so the text and the
    /// ManyFiles check in Require stay in step.
    /// </summary>
    public static string LiteLimits =>
        $"• Up to {LiteMaxFiles} files per export\n" +
        $"• PDF export for one row at a time\n" +
        $"• iPart: no export or renaming of iPart members";

    /// <summary>True only when a valid Pro key is active and (for online keys) the last server check is recent enough.</summary>
    public static bool IsPro => Current.IsPro;

    public static LicenseState Current
    {
        // The state is evaluated once and then reused, so an expiry or grace deadline that passes
        // while the add-in is running only shows up after the next Apply.
        get { lock (Gate) return _state ??= Evaluate(LoadStored()); }
    }

    /// <summary>
    /// Per-user roaming AppData\InvExport\license.json; SaveStored creates the folder before
    /// writing.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "InvExport", "license.json");

    /// <summary>Public key (SubjectPublicKeyInfo) that verifies offline keys.</summary>
    private static readonly byte[] TrustedPublicKey = Convert.FromBase64String(
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMCxH9oz/V371saq8ejK+/dGamVyIafmhB3sxfGlflnuH0f/fRl38vJ4wRUvV+c9hUSJO0nzvEXgnk3ssZRZu5Q==");

    /// <summary>Short fingerprint of this computer, shown in the licence dialog so a purchase can be bound to it.</summary>
    public static string MachineId
    {
        get
        {
            // Stays empty when the registry value is missing or unreadable; the hash below still
            // runs on the prefix alone.
            var raw = "";
            try
            {
                using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            // Hashes the prefixed machine GUID with SHA-256 and keeps the first 8 bytes.
            // BitConverter.ToString gives "1A-2B-…" (23 characters), and removing the dashes
            // leaves 16 uppercase hex characters.
            var h = BitConverter.ToString(SHA256.HashData(Encoding.UTF8.GetBytes("InvExport|" + raw)), 0, 8).Replace("-", "");
            // Groups the 16 characters as 4-4-4-4, e.g. "1A2B3C4D5E6F7081" becomes
            // "1A2B-3C4D-5E6F-7081". Signed keys compare against this exact form, ignoring case.
            return h[..4] + "-" + h[4..8] + "-" + h[8..12] + "-" + h[12..16];
        }
    }

    // ------------------------------------------------------------------ stored state

    private static StoredLicense? LoadStored()
    {
        // A missing file, a read error and malformed JSON all give null, which Evaluate turns into
        // Lite.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<StoredLicense>(File.ReadAllText(FilePath)); }
        catch { }
        return null;
    }

    private static void SaveStored(StoredLicense? s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Passing null removes the licence: the file is deleted rather than written empty.
            if (s == null) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
            // The JSON is written to a temporary file first and then copied over the real one, so
            // a failed write leaves the previous licence file in place. Errors are swallowed, so
            // the state then lives only in memory.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
            File.Copy(tmp, FilePath, overwrite: true);
            File.Delete(tmp);
        }
        catch { }
    }

    // ------------------------------------------------------------------ evaluation (no network)

    private static LicenseState Lite(string note = "") => new() { IsPro = false, Note = note };

    /// <summary>
    /// A missing or blank key is Lite. Kind "signed" picks the offline check, and any other kind is
    /// treated as an online key.
    /// </summary>
    private static LicenseState Evaluate(StoredLicense? s)
    {
        if (s == null || string.IsNullOrWhiteSpace(s.Key)) return Lite("No license key entered.");
        return s.Kind == "signed" ? CheckSigned(s.Key) : CheckPolarCached(s);
    }

    private static LicenseState CheckSigned(string key)
    {
        // The verification error text is passed straight to the user as the Lite note.
        if (!LicenseFormat.TryVerify(key, TrustedPublicKey, out var data, out var why)) return Lite(why!);
        if (!string.Equals(data!.Plan, "pro", StringComparison.OrdinalIgnoreCase)) return Lite("This key is not a Pro key.");
        // An empty Machine field means a portable key. Otherwise it must equal this computer's
        // MachineId, ignoring case.
        if (!string.IsNullOrEmpty(data.Machine) && !data.Machine.Equals(MachineId, StringComparison.OrdinalIgnoreCase))
            return Lite($"This key belongs to another computer ({data.Machine}). This computer is {MachineId}.");
        // A key without an expiry never expires here; otherwise it must still be in the future by
        // the UTC clock.
        if (data.ExpiresUtc is { } exp && exp < DateTime.UtcNow)
            return Lite($"This key expired on {exp.ToLocalTime():yyyy-MM-dd}. Renew it to get Pro back.");
        return new LicenseState { IsPro = true, Email = data.Email, ExpiresUtc = data.ExpiresUtc, Kind = "signed" };
    }

    private static LicenseState CheckPolarCached(StoredLicense s)
    {
        // Only the cached status "granted" can give Pro. Refresh stores statuses in lower case,
        // and the comparison also ignores case.
        if (!string.Equals(s.Status, "granted", StringComparison.OrdinalIgnoreCase))
            return Lite("The license is " + (string.IsNullOrEmpty(s.Status) ? "not active" : s.Status) + ". Contact the seller if this is a mistake.");
        if (s.ExpiresUtc is { } exp && exp < DateTime.UtcNow)
            return Lite($"The license expired on {exp.ToLocalTime():yyyy-MM-dd}. Renew the subscription to get Pro back.");
        // Grace check, e.g. a last check 15 days ago gives 15 > 14 and so Lite. A record with no
        // LastCheckUtc fails straight away.
        if (s.LastCheckUtc is not { } last || (DateTime.UtcNow - last).TotalDays > GraceDays)
            return Lite($"The license could not be checked online for more than {GraceDays} days. Connect to the internet and open Settings → License.");
        return new LicenseState { IsPro = true, Email = s.Email, ExpiresUtc = s.ExpiresUtc, Kind = "polar" };
    }

    private static void Apply(StoredLicense? s)
    {
        // Record and state change together under Gate so Current never pairs a new record with an
        // old state. Saving and raising the event happen outside the lock.
        lock (Gate) { _stored = s; _state = Evaluate(s); }
        SaveStored(s);
        Changed?.Invoke();
    }

    // ------------------------------------------------------------------ activation & validation

    /// <summary>Check a key from the user (signed or Polar) and keep it if it is a valid Pro licence.</summary>
    public static (bool ok, string message) Activate(string key)
    {
        // A null key is treated as empty, and leading or trailing spaces from pasting are dropped.
        key = (key ?? "").Trim();
        if (key.Length == 0) return (false, "Paste the license key first.");

        // The IET1. prefix alone routes the key; signed keys are checked locally and never reach
        // the network.
        if (LicenseFormat.LooksSigned(key))
        {
            key = new string(key.ToCharArray().Where(c => !char.IsWhiteSpace(c)).ToArray());   // tolerate line wraps in the email
            var result = CheckSigned(key);
            if (!result.IsPro) return (false, result.Note);
            // CheckSigned only uses Key and Kind; the other fields are stored for display and keep
            // the record shape the same as online keys.
            Apply(new StoredLicense { Key = key, Kind = "signed", Email = result.Email, ExpiresUtc = result.ExpiresUtc,
                                      Status = "granted", LastCheckUtc = DateTime.UtcNow });
            return (true, "Pro activated" + (result.Email != "" ? " for " + result.Email : "") + ".");
        }

        // An empty organisation ID disables online keys entirely, before any request is sent.
        if (PolarOrganizationId.Length == 0)
            return (false, "Online licenses are not enabled in this build yet. If you bought a key, update Export Expert Tool to the latest version; otherwise contact the author.");

        // Blocking POST to the activate endpoint. The computer name is sent as the label and
        // MachineId as metadata.
        var (code, json, error) = PostPolar("activate", new
        {
            key,
            organization_id = PolarOrganizationId,
            label = System.Environment.MachineName,
            meta = new { machine = MachineId },
        });
        // A non-null error means no HTTP response arrived at all (network failure or the 10-second
        // timeout), not a refusal.
        if (error != null) return (false, "Could not reach the license server: " + error + "\nCheck your internet connection and try again.");

        if (code is >= 200 and < 300 && json is { } j)
        {
            var actId = Str(j, "id");
            // The key details are read from a nested license_key object when there is one,
            // otherwise from the root object.
            var keyObj = j.TryGetProperty("license_key", out var k) ? k : j;
            var status = Str(keyObj, "status");
            if (!string.Equals(status, "granted", StringComparison.OrdinalIgnoreCase))
                return (false, "This key is " + (status == "" ? "not active" : status) + ".");
            var saved = new StoredLicense
            {
                Key = key,
                Kind = "polar",
                ActivationId = actId,
                Status = "granted",
                LastCheckUtc = DateTime.UtcNow,
                ExpiresUtc = Date(keyObj, "expires_at"),
                Email = Str(keyObj, "customer", "email"),
            };
            Apply(saved);
            return (true, "Pro activated" + (saved.ExpiresUtc is { } e2 ? $" until {e2.ToLocalTime():yyyy-MM-dd}" : "") + ".");
        }
        // Covers non-2xx codes and 2xx replies without a JSON body.
        return (false, ServerMessage(code, json));
    }

    public static string Deactivate()
    {
        StoredLicense? s;
        // Uses the in-memory record if present, otherwise reads the file, so a licence saved by an
        // earlier session can still be released.
        lock (Gate) s = _stored ?? LoadStored();
        var note = "License removed from this computer.";
        // The server is only asked to free the slot for online keys that have an activation ID.
        // The local licence is removed in every case, and a network failure only adds a note.
        if (s is { Kind: "polar", ActivationId: not "" } && PostPolar("deactivate", new
        {
            key = s.Key,
            organization_id = PolarOrganizationId,
            activation_id = s.ActivationId,
        }).error != null)
            note += "\nThe server could not be reached, so the activation slot is still counted. Contact the seller if you need it freed.";
        // Apply(null) deletes the file and leaves the state at Lite with "No license key entered."
        Apply(null);
        return note;
    }

    /// <summary>Re-check an online licence at most once per 12 h, off the UI thread. Never throws.</summary>
    public static void RefreshOnlineAsync()
    {
        StoredLicense? s;
        // Loads from disk at most once and keeps the result in _stored for later calls.
        lock (Gate) s = _stored ?? (_stored = LoadStored());
        if (s is not { Kind: "polar" } || PolarOrganizationId.Length == 0) return;
        // Throttle: a check 5 hours ago gives 5 < 12, so nothing is sent; a missing LastCheckUtc
        // always lets the check run.
        if (s.LastCheckUtc is { } last && (DateTime.UtcNow - last).TotalHours < 12) return;
        Task.Run(() =>
        {
            try
            {
                var (code, json, error) = PostPolar("validate", new
                {
                    key = s.Key,
                    organization_id = PolarOrganizationId,
                    activation_id = s.ActivationId,
                });
                // With no network the cached record is left alone, so the grace period in
                // CheckPolarCached keeps counting from the last successful check.
                if (error != null) return;                      // offline: keep the cached state and the grace period
                if (code is >= 200 and < 300 && json is { } j)
                {
                    // A missing status becomes "", which CheckPolarCached reports as "not active".
                    s.Status = Str(j, "status").ToLowerInvariant();
                    // A reply without expires_at clears the stored expiry, so the key is then
                    // treated as non-expiring.
                    s.ExpiresUtc = Date(j, "expires_at");
                    s.LastCheckUtc = DateTime.UtcNow;
                    Apply(s);
                }
                else if (code == 404)                           // key revoked / activation removed
                {
                    s.Status = "revoked";
                    s.LastCheckUtc = DateTime.UtcNow;
                    Apply(s);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Gate a Pro feature from a UI thread. Returns true when the user now has Pro
    /// (either already, or after entering a key).
    /// </summary>
    public static bool Require(System.Windows.Forms.IWin32Window? owner, Feature f)
    {
        if (IsPro) return true;
        var why = f switch
        {
            Feature.BatchPdf => "Exporting PDF for several rows at once is a Pro feature",
            Feature.IPart => "Working with iPart members is a Pro feature",
            Feature.ManyFiles => $"Lite exports up to {LiteMaxFiles} files at a time",
            _ => "This is a Pro feature",
        };
        var detail = f switch
        {
            Feature.BatchPdf => "Lite exports a drawing PDF for one row at a time. Untick PDF for the other rows (or use the right-click menu: PDF off), or get Pro to export them all in one go.",
            Feature.IPart => "Lite shows iPart members but cannot export or rename them. Get Pro to export each member and rename it by member name.",
            Feature.ManyFiles => $"This export would create more than {LiteMaxFiles} files. Untick some rows or formats and export in several rounds, or get Pro to export everything in one go.",
            _ => "",
        };
        // The code treats 0 as the first button (enter a key) and 1 as the second. The second is
        // only a buy button when BuyUrl is set.
        var r = Guide.Ask(owner, why, detail, "I have a key…", string.IsNullOrEmpty(BuyUrl) ? "Cancel" : "Get Pro…");
        // IsPro is read again after the callback returns, so a key activated from the licence page
        // unlocks the feature straight away.
        if (r == 0) { OpenLicensePage?.Invoke(); return IsPro; }
        if (r == 1 && !string.IsNullOrEmpty(BuyUrl)) OpenBuyPage();
        return false;
    }

    public static void OpenBuyPage()
    {
        if (string.IsNullOrEmpty(BuyUrl)) return;
        // UseShellExecute lets the shell open the URL in the default browser. Any failure to start
        // it is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(BuyUrl) { UseShellExecute = true }); }
        catch { }
    }

    // ------------------------------------------------------------------ network (Polar customer portal, public)

    private static readonly object Gate = new();

    /// <summary>
    /// One shared client for all calls. A request past 10 seconds throws and is reported by
    /// PostPolar as an error string.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Returns (http status, body, null) or (0, null, error).</summary>
    private static (int code, JsonElement? json, string? error) PostPolar(string action, object body)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, PolarApi + "/v1/customer-portal/license-keys/" + action)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            // Running SendAsync on the thread pool before blocking keeps continuations off the UI
            // thread's synchronization context, which could otherwise deadlock the wait.
            var resp = Task.Run(() => Http.SendAsync(req)).GetAwaiter().GetResult();
            var text = Task.Run(() => resp.Content.ReadAsStringAsync()).GetAwaiter().GetResult();
            JsonElement? json = null;
            // A body that is not JSON leaves json null but keeps the status code. Clone detaches
            // the element from the parsed document.
            if (!string.IsNullOrWhiteSpace(text))
                try { json = JsonDocument.Parse(text).RootElement.Clone(); } catch { }
            // Any HTTP status, including 4xx and 5xx, counts as reached: error is null and callers
            // must check the code.
            return ((int)resp.StatusCode, json, null);
        }
        catch (Exception ex) { return (0, null, ex.InnerException?.Message ?? ex.Message); }
    }

    private static string ServerMessage(int code, JsonElement? json)
    {
        var detail = "";
        if (json is { } j && j.ValueKind == JsonValueKind.Object && j.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String)
            detail = d.GetString() ?? "";
        // 404 takes priority over any detail text from the server.
        if (code == 404)
            return "This key was not found. Check that it was copied completely and is from the Export Expert Tool purchase.";
        // Any detail text mentioning "limit" is read as the per-key activation limit being
        // reached.
        if (detail.IndexOf("limit", StringComparison.OrdinalIgnoreCase) >= 0)
            return "This key is already activated on the maximum number of computers. Deactivate it on another computer (Settings → License → Deactivate) or contact the seller.";
        // Fallback, e.g. a 422 with no detail gives "The license server refused the key (HTTP
        // 422)."
        return "The license server refused the key" + (detail != "" ? ": " + detail : " (HTTP " + code + ").");
    }

    private static string Str(JsonElement e, params string[] path)
    {
        foreach (var p in path)
        {
            // Walks the property path one step at a time, e.g. ("customer", "email"). A missing
            // property or a non-object at any step gives "".
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(p, out e)) return "";
        }
        // A leaf that is a number, null or object also gives "", never an exception.
        return e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
    }

    /// <summary>
    /// The text is read as UTC when it has no offset and converted to UTC when it has one. Empty or
    /// unparsable text gives null.
    /// </summary>
    private static DateTime? Date(JsonElement e, string name)
        => Str(e, name) is { Length: > 0 } s && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;
}

/// <summary>Payload behind an offline (signed) IET1 key, as issued by the seller.</summary>
public sealed class LicenseData
{
    /// <summary>
    /// One-letter JSON names keep the signed payload, and so the key, short.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("e")] public string Email { get; set; } = "";
    /// <summary>
    /// A payload without "p" defaults to pro, which CheckSigned then accepts.
    /// </summary>
    [JsonPropertyName("p")] public string Plan { get; set; } = "pro";
    /// <summary>Machine fingerprint this key is bound to; empty means portable (works anywhere).</summary>
    [JsonPropertyName("m")] public string? Machine { get; set; }
    [JsonPropertyName("i")] public long Issued { get; set; }
    /// <summary>Unix seconds; absent for a lifetime key.</summary>
    [JsonPropertyName("x")] public long? Expires { get; set; }

    /// <summary>
    /// Expires and Issued are Unix seconds, turned into UTC DateTime values here and left out of
    /// the serialized payload.
    /// </summary>
    [JsonIgnore] public DateTime? ExpiresUtc => Expires is { } e ? DateTimeOffset.FromUnixTimeSeconds(e).UtcDateTime : null;
    [JsonIgnore] public DateTime IssuedUtc => DateTimeOffset.FromUnixTimeSeconds(Issued).UtcDateTime;
}

/// <summary>Key format "IET1.&lt;payload&gt;.&lt;signature&gt;" (base64url, ECDSA P-256 / SHA-256). Shared with the key generator.</summary>
public static class LicenseFormat
{
    public const string Prefix = "IET1";

    /// <summary>
    /// The check is ordinal and case-sensitive, so "iet1." keys take the online route.
    /// </summary>
    public static bool LooksSigned(string? key) => key != null && key.Trim().StartsWith(Prefix + ".", StringComparison.Ordinal);

    /// <summary>
    /// The signature covers the ASCII text "IET1.&lt;payload&gt;", not the raw JSON. TryVerify
    /// rebuilds exactly that string from the first two parts.
    /// </summary>
    public static string Sign(LicenseData d, ECDsa privateKey)
    {
        var payload = B64(JsonSerializer.SerializeToUtf8Bytes(d));
        var sig = privateKey.SignData(Encoding.ASCII.GetBytes(Prefix + "." + payload), HashAlgorithmName.SHA256);
        return Prefix + "." + payload + "." + B64(sig);
    }

    public static bool TryVerify(string key, byte[] publicKeySpki, out LicenseData? data, out string? error)
    {
        data = null; error = null;
        try
        {
            // All whitespace is removed, so keys wrapped across lines in an email still split
            // correctly.
            var cleaned = new string((key ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            var parts = cleaned.Split('.');
            // Exactly three dot-separated parts with the exact prefix are required.
            if (parts.Length != 3 || parts[0] != Prefix) { error = "This is not a valid license key."; return false; }
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            // The payload is decoded only after the signature matches, so altered payload bytes
            // are rejected before any JSON is read.
            if (!pub.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromB64(parts[2]), HashAlgorithmName.SHA256))
            { error = "The key is not genuine (signature does not match). Check that it was copied completely."; return false; }
            // Bad base64, a bad public key or malformed JSON all throw and fall into the catch
            // below.
            data = JsonSerializer.Deserialize<LicenseData>(FromB64(parts[1]));
            if (data == null) { error = "The key is damaged."; return false; }
            return true;
        }
        catch (Exception) { error = "The key could not be read. Copy it again, including everything after the first dot."; return false; }
    }

    /// <summary>
    /// Base64url: padding removed and "+" and "/" swapped for "-" and "_" so the key has no
    /// characters that need escaping.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Restores padding to a multiple of 4: a length of 10 gets (4-2)%4 = 2 "=" characters, and a
    /// length of 8 gets (4-0)%4 = 0.
    /// </summary>
    private static byte[] FromB64(string s)
    { s = s.Replace('-', '+').Replace('_', '/'); s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='); return Convert.FromBase64String(s); }
}
