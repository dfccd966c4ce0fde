/*
 * Manages Keygen licenses for the seller console through one shared HTTP client. It lists
 * activated licenses for the configured product, creates batches of locally generated keys under a
 * configured policy, and suspends or reinstates a single license. Each public operation calls
 * EnsureReady first, builds its URI from the fixed API root plus the escaped account ID, and sends
 * it through SendAsync, which adds the bearer token and turns any non-success status into an
 * InvalidOperationException carrying Keygen's first error detail. Responses are parsed with
 * JsonDocument, and policy IDs are mapped to plan labels from the configuration.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SafeSweep.Models;

namespace SafeSweep.Services;

/// <summary>
/// Keygen management operations for the seller console. A user-supplied,
/// short-lived management token is sent only to Keygen; it is never stored, persisted, or
/// written to logs by this class.
///
/// Security model:
/// - License creation is bound to one of the policies configured in this build.
/// - Every license string is generated locally from a cryptographic RNG.
/// - Suspend/reinstate target a syntactically valid GUID only; account and endpoint URIs
///   are constructed from fixed Keygen API roots.
/// - Responses are checked for status before use.
/// </summary>
public sealed class KeygenAdminService
{
    /// <summary>
    /// JSON:API media type, sent as the Accept header and as the Content-Type of request bodies.
    /// </summary>
    private const string MediaType = "application/vnd.api+json";
    /// <summary>
    /// Caps list paging; with limit=100 per page this allows up to 10,000 licenses before
    /// ListLicensesAsync stops with an error.
    /// </summary>
    private const int MaximumPages = 100;
    private static readonly Uri KeygenApiBase = new("https://api.keygen.sh/");
    /// <summary>
    /// One static client is shared by every instance, so connections are reused; it has no default
    /// headers, and the token is set on each request instead.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();
    private readonly LicenseService.KeygenConfiguration _configuration;

    public KeygenAdminService(LicenseService.KeygenConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// Needs the base configuration plus an administrator policy ID that parses as a GUID.
    /// EnsureReady refuses every operation otherwise, including ones that never use that policy.
    /// </summary>
    public bool IsConfigured =>
        _configuration.IsConfigured && Guid.TryParse(_configuration.AdminPolicyId, out _);

    /// <summary>
    /// Walks Keygen's paginated license list, following links.next until it is absent or rejected,
    /// and returns the collected licenses newest first.
    /// </summary>
    public async Task<IReadOnlyList<AdminLicenseInfo>> ListLicensesAsync(
        string managementToken,
        CancellationToken cancellationToken)
    {
        EnsureReady(managementToken);
        // The query limits results to the configured product and to activated licenses, 100 per
        // page; both IDs are escaped so they stay inside their path or query segment.
        var nextUri = new Uri(KeygenApiBase,
            $"v1/accounts/{Uri.EscapeDataString(_configuration.AccountId)}/licenses" +
            $"?limit=100&product={Uri.EscapeDataString(_configuration.ProductId)}&activated=true");

        var licenses = new List<AdminLicenseInfo>();
        var page = 0;
        while (nextUri is not null && page < MaximumPages)
        {
            var body = await SendAsync(HttpMethod.Get, nextUri, managementToken, null, cancellationToken);
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A missing or non-array data member aborts the whole refresh rather than returning a
            // partial list.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("Keygen returned an invalid license list.");

            foreach (var item in data.EnumerateArray())
            {
                // Entries that ParseLicense rejects, such as ones with no counted machines, are
                // skipped without error.
                if (ParseLicense(item) is { } license)
                    licenses.Add(license);
            }

            nextUri = ReadNextPage(root);
            page++;
        }

        // Reaching the page cap with a next link still pending throws, so a truncated list is
        // never returned as if it were complete.
        if (nextUri is not null)
            throw new InvalidOperationException("Keygen returned too many pagination pages for one safe refresh.");

        // Licenses without a creation date sort as MinValue and so land at the end.
        return licenses
            .OrderByDescending(item => item.CreatedAtUtc ?? DateTimeOffset.MinValue)
            .ToArray();
    }

    /// <summary>
    /// Creates count licenses one at a time under the policy for kind, each with a key generated
    /// here, and returns them in creation order. A failure partway through throws, and the keys
    /// created before it are not returned.
    /// </summary>
    public async Task<IReadOnlyList<AdminGeneratedKey>> CreateKeysAsync(
        string managementToken,
        AdminLicenseKind kind,
        int count,
        string customerLabel,
        CancellationToken cancellationToken)
    {
        EnsureReady(managementToken);
        // The allowed range is 1 to 20 inclusive; 0 or 21 throws before any request is sent.
        if (count is < 1 or > 20) throw new ArgumentOutOfRangeException(nameof(count), "Generate between 1 and 20 keys at a time.");
        var (policyId, planName) = ResolvePlan(kind);
        // Unset policies for the premium kinds are caught here, since IsConfigured only checks the
        // administrator policy.
        if (!Guid.TryParse(policyId, out _))
            throw new InvalidOperationException($"The {planName} policy is not configured in this build.");

        // Whitespace-only labels become empty; others are trimmed and cut to 80 characters, so a
        // 100-character label keeps its first 80.
        var safeLabel = string.IsNullOrWhiteSpace(customerLabel)
            ? string.Empty
            : customerLabel.Trim()[..Math.Min(customerLabel.Trim().Length, 80)];
        var created = new List<AdminGeneratedKey>(count);
        var endpoint = new Uri(KeygenApiBase, "v1/accounts/" + Uri.EscapeDataString(_configuration.AccountId) + "/licenses");

        for (var index = 0; index < count; index++)
        {
            Exception? lastCollision = null;
            // Up to three keys are tried per license. An error whose message contains "already" on
            // the first or second attempt is treated as a key collision and retried with a fresh
            // key. Any other error, or that error on the third attempt, propagates out of the
            // method.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var key = GenerateSafeSweepKey();
                var body = BuildCreateLicenseBody(key, policyId, planName, safeLabel);
                try
                {
                    var responseBody = await SendAsync(HttpMethod.Post, endpoint, managementToken, body, cancellationToken);
                    using var document = JsonDocument.Parse(responseBody);
                    var returnedKey = document.RootElement
                        .GetProperty("data").GetProperty("attributes").GetProperty("key").GetString();
                    // Keygen must echo the exact key that was sent, compared ordinally. A
                    // different key throws, and because that message lacks "already", it is not
                    // retried.
                    if (!string.Equals(returnedKey, key, StringComparison.Ordinal))
                        throw new InvalidOperationException("Keygen returned a different license key.");
                    created.Add(new AdminGeneratedKey(key, planName));
                    lastCollision = null;
                    break;
                }
                catch (InvalidOperationException exception) when (attempt < 2 &&
                    exception.Message.Contains("already", StringComparison.OrdinalIgnoreCase))
                {
                    lastCollision = exception;
                }
            }

            if (lastCollision is not null) throw lastCollision;
        }

        return created;
    }

    /// <summary>
    /// Suspend and reinstate share one path and differ only in the action segment of the URI.
    /// </summary>
    public Task SuspendAsync(string managementToken, string licenseId, CancellationToken cancellationToken) =>
        RunLicenseActionAsync(managementToken, licenseId, "suspend", cancellationToken);

    public Task ReinstateAsync(string managementToken, string licenseId, CancellationToken cancellationToken) =>
        RunLicenseActionAsync(managementToken, licenseId, "reinstate", cancellationToken);

    /// <summary>
    /// Posts a bodiless action request for one license. The response body is discarded, so success
    /// means only that the status was a success code.
    /// </summary>
    private async Task RunLicenseActionAsync(
        string managementToken,
        string licenseId,
        string action,
        CancellationToken cancellationToken)
    {
        EnsureReady(managementToken);
        // The ID must parse as a GUID before it goes into the URI, so it cannot add path segments
        // or a query.
        if (!Guid.TryParse(licenseId, out _))
            throw new ArgumentException("The selected license ID is invalid.", nameof(licenseId));

        var endpoint = new Uri(KeygenApiBase,
            $"v1/accounts/{Uri.EscapeDataString(_configuration.AccountId)}/licenses/{Uri.EscapeDataString(licenseId)}/actions/{action}");
        await SendAsync(HttpMethod.Post, endpoint, managementToken, null, cancellationToken);
    }

    /// <summary>
    /// Sends one request with the JSON:API headers and bearer token and returns the raw response
    /// bytes. Non-success statuses throw InvalidOperationException with the text from
    /// ReadKeygenError; CreateKeysAsync relies on that message to recognize collisions.
    /// </summary>
    private async Task<byte[]> SendAsync(
        HttpMethod method,
        Uri uri,
        string managementToken,
        byte[]? body,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse(MediaType));
        // The token is trimmed here, matching the length check in EnsureReady, so whitespace
        // around a pasted token does not reach the header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", managementToken.Trim());
        request.Headers.UserAgent.ParseAdd("SafeSweep-Admin/1.5");
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(MediaType);
        }

        // ResponseContentRead buffers the whole body before returning. The body is read even on
        // failure so the error text can be extracted from it.
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(ReadKeygenError(responseBody, (int)response.StatusCode));
        return responseBody;
    }

    /// <summary>
    /// Turns one JSON:API license object into AdminLicenseInfo, or returns null when its shape is
    /// wrong or required values are missing.
    /// </summary>
    private AdminLicenseInfo? ParseLicense(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object ||
            !item.TryGetProperty("id", out var idElement) ||
            !item.TryGetProperty("attributes", out var attributes) ||
            !item.TryGetProperty("relationships", out var relationships))
        {
            return null;
        }

        var id = idElement.GetString() ?? string.Empty;
        var key = ReadString(attributes, "key");
        var policyId = RelationshipId(relationships, "policy");
        var machines = RelationshipCount(relationships, "machines");
        // A license is dropped when its machines relationship has no count or a count of 0, or
        // when it lacks an id, key or policy ID.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key) ||
            string.IsNullOrWhiteSpace(policyId) || machines <= 0)
        {
            return null;
        }

        // Policy checks run in this order, so an ID matching several configured policies gets the
        // first label, starting with administrator. The lifetime comparison ignores case, and
        // unknown IDs become "Other policy".
        var plan = _configuration.IsAdminPolicy(policyId)
            ? "Administrator"
            : _configuration.IsOneDayPolicy(policyId)
                ? "Premium — 1 day"
                : _configuration.IsSevenDayPolicy(policyId)
                    ? "Premium — 7 days"
                    : _configuration.IsOneMonthPolicy(policyId)
                        ? "Premium — 1 month"
                        : policyId.Equals(_configuration.LifetimePolicyId, StringComparison.OrdinalIgnoreCase)
                            ? "Premium — lifetime"
                            : "Other policy";

        return new AdminLicenseInfo(
            id,
            ReadString(attributes, "name"),
            key,
            plan,
            ReadString(attributes, "status", "UNKNOWN"),
            ReadDate(attributes, "expiry"),
            ReadDate(attributes, "created"),
            ReadDate(attributes, "lastValidated"),
            machines,
            ReadInt(attributes, "maxMachines"));
    }

    /// <summary>
    /// Maps a license kind to its configured policy ID and to the plan label used in names and
    /// results. The ID may be unset, which the caller checks.
    /// </summary>
    private (string PolicyId, string PlanName) ResolvePlan(AdminLicenseKind kind)
    {
        return kind switch
        {
            AdminLicenseKind.PremiumLifetime => (_configuration.LifetimePolicyId, "Premium — lifetime"),
            AdminLicenseKind.PremiumOneDay => (_configuration.OneDayPolicyId, "Premium — 1 day"),
            AdminLicenseKind.PremiumSevenDays => (_configuration.SevenDayPolicyId, "Premium — 7 days"),
            AdminLicenseKind.PremiumOneMonth => (_configuration.OneMonthPolicyId, "Premium — 1 month"),
            AdminLicenseKind.Administrator => (_configuration.AdminPolicyId, "Administrator"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }

    /// <summary>
    /// Builds the JSON:API create-license document: a name, the key, a one-machine limit, sales
    /// metadata, and a relationship to the chosen policy.
    /// </summary>
    private static byte[] BuildCreateLicenseBody(
        string key, string policyId, string planName, string customerLabel)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("data");
            writer.WriteString("type", "licenses");
            writer.WriteStartObject("attributes");
            // For plan "Administrator" and label "order 42", the name is the fixed prefix, then
            // "Administrator", then " — order 42"; with no label the suffix is left off.
            writer.WriteString("name", string.IsNullOrWhiteSpace(customerLabel)
                ? "SafeSweep " + planName
                : "SafeSweep " + planName + " — " + customerLabel);
            writer.WriteString("key", key);
            writer.WriteNumber("maxMachines", 1);
            writer.WriteStartObject("metadata");
            writer.WriteString("salesChannel", "SafeSweep Admin Console");
            writer.WriteString("seller", "Renrerex");
            if (!string.IsNullOrWhiteSpace(customerLabel))
                writer.WriteString("customerLabel", customerLabel);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteStartObject("relationships");
            writer.WriteStartObject("policy");
            writer.WriteStartObject("data");
            writer.WriteString("type", "policies");
            writer.WriteString("id", policyId);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        // The writer is disposed, and so flushed, at the end of the inner using block. Reading the
        // stream before that point could return incomplete JSON.
        return stream.ToArray();
    }

    /// <summary>
    /// Shared precondition for every Keygen call: the build must be configured, and the token must
    /// be at least 20 characters after trimming. Both checks throw before any network access.
    /// </summary>
    private void EnsureReady(string managementToken)
    {
        if (!IsConfigured)
            throw new InvalidOperationException("Admin policy is not configured in this SafeSweep build.");
        if (string.IsNullOrWhiteSpace(managementToken) || managementToken.Trim().Length < 20)
            throw new ArgumentException("Enter a valid temporary Keygen management token.", nameof(managementToken));
    }

    /// <summary>
    /// Returns the next-page URI from links.next, or null to stop paging.
    /// </summary>
    private static Uri? ReadNextPage(JsonElement root)
    {
        if (!root.TryGetProperty("links", out var links) ||
            !links.TryGetProperty("next", out var nextElement) ||
            nextElement.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var value = nextElement.GetString();
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Relative links are resolved against the API root; absolute ones are kept as given.
        var candidate = Uri.TryCreate(value, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(KeygenApiBase, value);
        // Only HTTPS links on the API host are followed, so paging sends the token to that host
        // alone. Any other link ends paging, and ListLicensesAsync then returns what it has
        // collected.
        return candidate.Scheme == Uri.UriSchemeHttps &&
               candidate.Host.Equals(KeygenApiBase.Host, StringComparison.OrdinalIgnoreCase)
                ? candidate
                : null;
    }

    /// <summary>
    /// Reads relationships.&lt;name&gt;.data.id; a null or array data member yields null.
    /// </summary>
    private static string? RelationshipId(JsonElement relationships, string name)
    {
        return relationships.TryGetProperty(name, out var relationship) &&
               relationship.TryGetProperty("data", out var data) &&
               data.ValueKind == JsonValueKind.Object &&
               data.TryGetProperty("id", out var id)
            ? id.GetString()
            : null;
    }

    /// <summary>
    /// Reads relationships.&lt;name&gt;.meta.count. A missing or non-Int32 count reads as 0, and a
    /// negative count is clamped to 0.
    /// </summary>
    private static int RelationshipCount(JsonElement relationships, string name)
    {
        return relationships.TryGetProperty(name, out var relationship) &&
               relationship.TryGetProperty("meta", out var meta) &&
               meta.TryGetProperty("count", out var count) &&
               count.TryGetInt32(out var parsed)
            ? Math.Max(0, parsed)
            : 0;
    }

    /// <summary>
    /// Returns the fallback when the member is absent or is not a JSON string, such as a number or
    /// null.
    /// </summary>
    private static string ReadString(JsonElement parent, string name, string fallback = "")
    {
        return parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;
    }

    private static int ReadInt(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.TryGetInt32(out var parsed) ? parsed : 0;

    /// <summary>
    /// Dates must be JSON strings that TryGetDateTimeOffset accepts and are normalized to UTC;
    /// anything else yields null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
        value.TryGetDateTimeOffset(out var parsed)
            ? parsed.ToUniversalTime()
            : null;

    /// <summary>
    /// Builds the exception message for a failed request from the first error's detail, adding its
    /// code in parentheses when present: detail "X" with code "Y" gives "X (Y)". An unparseable
    /// body, or no detail, falls back to the status, such as "…failed with HTTP 422."
    /// </summary>
    private static string ReadKeygenError(byte[] body, int statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("errors", out var errors) &&
                errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
            {
                var first = errors[0];
                var detail = ReadString(first, "detail");
                var code = ReadString(first, "code");
                if (!string.IsNullOrWhiteSpace(detail))
                    return string.IsNullOrWhiteSpace(code) ? detail : detail + " (" + code + ")";
            }
        }
        catch
        {
            // The status-only fallback keeps unexpected response bodies from being surfaced.
        }

        return $"Keygen management request failed with HTTP {statusCode}.";
    }

    /// <summary>
    /// Builds a key from 25 random bytes. The low five bits of each byte pick one of the 32
    /// alphabet characters, and each pick is uniform because 256 is a multiple of 32, giving 125
    /// random bits. The characters form five hyphen-joined groups of five after the prefix, so
    /// every key is 34 characters long.
    /// </summary>
    internal static string GenerateSafeSweepKey()
    {
        Span<byte> random = stackalloc byte[25];
        System.Security.Cryptography.RandomNumberGenerator.Fill(random);
        var alphabet = Encoding.ASCII.GetBytes("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");
        var characters = new char[25];
        for (var index = 0; index < random.Length; index++)
            characters[index] = (char)alphabet[random[index] & 31];
        return "SSP1-" + string.Join('-', Enumerable.Range(0, 5).Select(index => new string(characters, index * 5, 5)));
    }

    /// <summary>
    /// Returns true only if a created-license body round-trips its key and policy ID, and the
    /// parser accepts a list item with one machine but rejects one with zero.
    /// </summary>
    internal static bool RunJsonCodecSelfTest()
    {
        var key = GenerateSafeSweepKey();
        var policyId = Guid.NewGuid().ToString();
        var extraPolicyId = Guid.NewGuid().ToString();
        // Exercise the same JSON encoder used by production Keygen requests.
        var body = BuildCreateLicenseBody(key, policyId, "Administrator", "self-test");
        using var document = JsonDocument.Parse(body);
        var data = document.RootElement.GetProperty("data");
        var returnedKey = data.GetProperty("attributes").GetProperty("key").GetString();
        var returnedPolicyId = data.GetProperty("relationships").GetProperty("policy")
            .GetProperty("data").GetProperty("id").GetString();
        if (returnedKey != key || returnedPolicyId != policyId) return false;

        // Exercise the production response parser as well as the encoder.
        var admin = new KeygenAdminService(new LicenseService.KeygenConfiguration(
            Guid.NewGuid().ToString(), Guid.NewGuid().ToString(), policyId + "," + extraPolicyId,
            Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64)),
            string.Empty, extraPolicyId, "", ""));
        using var singleMachine = JsonDocument.Parse(BuildLicenseListTestItem(key, policyId, machineCount: 1));
        using var noMachine = JsonDocument.Parse(BuildLicenseListTestItem(key, policyId, machineCount: 0));
        var parsed = admin.ParseLicense(singleMachine.RootElement);
        return parsed is not null && parsed.MachineCount == 1 &&
               admin.ParseLicense(noMachine.RootElement) is null;
    }

    /// <summary>
    /// Writes a minimal license list item with a random id, the given key and policy, and
    /// machines.meta.count set to machineCount, the value ParseLicense filters on.
    /// </summary>
    private static byte[] BuildLicenseListTestItem(string key, string policyId, int machineCount)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("id", Guid.NewGuid());
            writer.WriteStartObject("attributes");
            writer.WriteString("key", key);
            writer.WriteString("name", "SafeSweep test");
            writer.WriteString("status", "ACTIVE");
            writer.WriteString("created", DateTimeOffset.UtcNow);
            writer.WriteString("lastValidated", DateTimeOffset.UtcNow);
            writer.WriteNumber("maxMachines", 1);
            writer.WriteEndObject();
            writer.WriteStartObject("relationships");
            writer.WriteStartObject("policy");
            writer.WriteStartObject("data");
            writer.WriteString("type", "policies");
            writer.WriteString("id", policyId);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteStartObject("machines");
            writer.WriteStartObject("meta");
            writer.WriteNumber("count", machineCount);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    private static HttpClient CreateHttpClient()
    {
        // Requests carrying a management token never follow redirects.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // The 30-second timeout covers each whole request, including reading the buffered body.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }
}
