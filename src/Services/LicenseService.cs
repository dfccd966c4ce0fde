/*
 * Activates, refreshes and checks a SafeSweep license against Keygen Cloud, and works out the
 * displayed plan from a locally cached response whose signature is checked again. Each online path
 * posts a validate-key request for each configured policy and verifies the RSA response signature
 * through KeygenResponseVerifier. It then writes the DPAPI-protected key and a cache record that
 * holds the raw signed response. Offline status re-verifies that cached signature and re-reads the
 * signed JSON. It caps the expiry by purchase term, by the cached expiry and by the wall-clock
 * time elapsed since the cache write. Both files live in one per-user directory, and each online
 * operation returns early without network calls when KeygenConfiguration is not configured.
 */
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using SafeSweep.Models;

namespace SafeSweep.Services;

public sealed partial class LicenseService
{
    public const string PurchaseUrl = "https://shop.example/users/seller/";
    /// <summary>
    /// The trailing slash matters: relative paths such as "v1/accounts/..." are appended to this
    /// base rather than replacing its last segment.
    /// </summary>
    private static readonly Uri KeygenApiBase = new("https://api.keygen.sh/");
    /// <summary>
    /// Passed to both ProtectedData.Protect and Unprotect, so changing it makes every existing key
    /// and cache file undecryptable. Unprotect then throws, and the readers fall back to Free
    /// status or to false.
    /// </summary>
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("SafeSweep-Keygen-License-v1");
    /// <summary>
    /// Three days. It is the longest age accepted for a cached signature, or for the local time
    /// elapsed since the cache write, before offline status drops to Free.
    /// </summary>
    private static readonly TimeSpan OfflineLease = TimeSpan.FromDays(3);
    /// <summary>
    /// Upper bound checked by ReadProtected for the key file. StoreProtectedAsync also uses it as
    /// the FileStream buffer size.
    /// </summary>
    private const int MaximumProtectedKeyBytes = 16 * 1024;
    /// <summary>
    /// Upper bound for the cache file, which is larger because it embeds the whole signed response
    /// body as base64.
    /// </summary>
    private const int MaximumProtectedCacheBytes = 512_000;
    /// <summary>
    /// With redirects off, a 3xx answer fails IsSuccessStatusCode and is reported through
    /// ReadKeygenError instead of being followed. The single static client is shared by every
    /// instance and every request.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppLog _log;
    private readonly string _licenseDirectory;
    private readonly string _keyPath;
    private readonly string _cachePath;
    private readonly KeygenConfiguration _configuration;
    /// <summary>
    /// A SHA-256 hex digest of the machine GUID and the Windows user SID. It is sent as the
    /// validation scope, stored in every cache record, and compared on read, so a cache from
    /// another machine or user is rejected.
    /// </summary>
    private readonly string _fingerprint;

    /// <summary>
    /// Each optional argument replaces one default: the per-user LocalApplicationData folder, the
    /// assembly-metadata configuration, or the registry-derived fingerprint.
    /// </summary>
    public LicenseService(AppLog log, string? storageDirectory = null, KeygenConfiguration? configuration = null,
        string? fingerprint = null)
    {
        _log = log;
        _licenseDirectory = storageDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SafeSweep", "License");
        _keyPath = Path.Combine(_licenseDirectory, "keygen-key.dat");
        _cachePath = Path.Combine(_licenseDirectory, "keygen-cache.dat");
        // Created eagerly so later writes can assume the folder exists. An I/O or permission
        // failure here throws out of the constructor.
        Directory.CreateDirectory(_licenseDirectory);
        _configuration = configuration ?? KeygenConfiguration.FromAssembly();
        _fingerprint = fingerprint ?? CreateMachineFingerprint();
    }

    /// <summary>
    /// Not stored in memory. Every read decrypts the cache file, re-verifies its RSA signature and
    /// re-parses the signed JSON, so callers should avoid reading it in tight loops.
    /// </summary>
    public LicenseStatus CurrentStatus => ReadCachedStatus();
    /// <summary>
    /// Only checks that the file exists. A key that cannot be decrypted still reports true here.
    /// </summary>
    public bool HasStoredKey => File.Exists(_keyPath);
    public bool IsConfigured => _configuration.IsConfigured;
    public string ActivationServerDisplay => "Keygen Cloud";
    public KeygenConfiguration Configuration => _configuration;

    /// <summary>
    /// Hands out the stored key only if it decrypts, normalizes and matches ActivationKeyPattern.
    /// Any read or DPAPI failure is logged and yields false with an empty key.
    /// </summary>
    public bool TryGetStoredKeyForProfileSync(out string key)
    {
        key = string.Empty;
        if (!_configuration.IsConfigured || !File.Exists(_keyPath)) return false;
        try
        {
            var candidate = NormalizeKey(Encoding.UTF8.GetString(ReadProtected(_keyPath, MaximumProtectedKeyBytes)));
            if (!ActivationKeyPattern().IsMatch(candidate)) return false;
            key = candidate;
            return true;
        }
        catch (Exception exception)
        {
            _log.Warning("The protected Premium key could not be prepared for website sync: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Validates first, registers this machine with Keygen when the answer says the fingerprint is
    /// not yet attached, validates again, and only then persists the key and cache. Each failure
    /// returns the current cached status unchanged, so a failed attempt never downgrades an
    /// existing activation.
    /// </summary>
    public async Task<LicenseActivationResult> ActivateAsync(string enteredKey, CancellationToken cancellationToken)
    {
        // Normalizing before the pattern check lets input with spaces, lowercase letters or
        // missing dashes pass. See NormalizeKey for a worked example.
        var normalizedKey = NormalizeKey(enteredKey);
        if (!ActivationKeyPattern().IsMatch(normalizedKey))
            return new LicenseActivationResult(false, "Проверьте формат ключа. Пример: SSP1-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", CurrentStatus, false);
        if (!_configuration.IsConfigured)
            return new LicenseActivationResult(false, "Keygen ещё не подключён к этой сборке. Автору нужно завершить настройку аккаунта.", CurrentStatus, false);

        try
        {
            // RequestSucceeded is false for HTTP errors and for signature failures. Only those
            // carry the clock-skew flag through to the caller.
            var validation = await ValidateAsync(normalizedKey, cancellationToken);
            if (!validation.RequestSucceeded)
                return new LicenseActivationResult(false, validation.UserMessage, CurrentStatus, validation.IsClockSkew);

            // Only the codes in IsActivationRequired trigger machine activation. Any other
            // negative code, such as EXPIRED, goes straight to the rejection branch below.
            if (!validation.IsValid && IsActivationRequired(validation.Code))
            {
                // LicenseId comes from the first validation and is empty when Keygen returned no
                // data object. ActivateMachineAsync rejects that case before any request.
                var activation = await ActivateMachineAsync(normalizedKey, validation.LicenseId, cancellationToken);
                if (!activation.Success)
                    return new LicenseActivationResult(false, activation.Message, CurrentStatus, false);
                // The second validation replaces the first, so the result that is checked and
                // stored below reflects the newly attached machine.
                validation = await ValidateAsync(normalizedKey, cancellationToken);
            }

            // Nothing is written unless the answer is both valid and signed. A rejected key never
            // overwrites a previously stored key or cache.
            if (!validation.IsValid || validation.SignedResponse is null)
            {
                _log.Warning($"Keygen отклонил лицензию: {validation.Code}.");
                return new LicenseActivationResult(false, TranslateValidation(validation.Code, validation.UserMessage),
                    CurrentStatus, false);
            }

            // The key is stored before the cache. If the cache write then fails, the general catch
            // reports failure, but the new key stays on disk for RefreshAsync to use.
            await StoreProtectedAsync(_keyPath, Encoding.UTF8.GetBytes(normalizedKey), cancellationToken);
            // SaveCacheAsync may shorten the expiry for one-day and seven-day policies. The status
            // is built from that capped value, not from Keygen's expiry.
            var timing = await SaveCacheAsync(validation, cancellationToken);
            var status = StatusFor(validation.PolicyId, validation.LicenseId, timing.ExpiresAtUtc, timing.ServerNowUtc);
            _log.Success($"SafeSweep {status.PlanName} активирован через Keygen. License ID: {validation.LicenseId}.");
            return new LicenseActivationResult(true, status.IsAdmin
                ? "Режим SafeSweep Administrator активирован на этом компьютере."
                : "Premium успешно активирован на этом компьютере.", status);
        }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException exception)
        {
            _log.Warning("Keygen Cloud недоступен: " + exception.Message);
            return new LicenseActivationResult(false, "Не удалось связаться с Keygen Cloud. Проверьте интернет.", CurrentStatus, false);
        }
        catch (Exception exception)
        {
            _log.Error("Ошибка активации Premium: " + exception.Message);
            return new LicenseActivationResult(false, "Активация не завершена. Подробности записаны в журнал.", CurrentStatus, false);
        }
    }

    /// <summary>
    /// Three outcomes. A valid signed answer rewrites the cache. A signed negative answer deletes
    /// the cache and returns Free. A transport, signature or other failure leaves the cache alone
    /// and returns whatever it still proves offline.
    /// </summary>
    public async Task<LicenseStatus> RefreshAsync(CancellationToken cancellationToken)
    {
        if (!_configuration.IsConfigured || !File.Exists(_keyPath)) return CurrentStatus;
        try
        {
            // The stored key is used as read, without NormalizeKey. ActivateAsync stores only the
            // normalized form.
            var key = Encoding.UTF8.GetString(ReadProtected(_keyPath, MaximumProtectedKeyBytes));
            var validation = await ValidateAsync(key, cancellationToken);
            if (validation.IsValid && validation.SignedResponse is not null)
            {
                var timing = await SaveCacheAsync(validation, cancellationToken);
                return StatusFor(validation.PolicyId, validation.LicenseId, timing.ExpiresAtUtc, timing.ServerNowUtc);
            }
            // RequestSucceeded with IsValid false means Keygen answered and the answer went
            // against the license, so the cached proof is removed. The key file is kept.
            if (validation.RequestSucceeded)
            {
                TryDeleteCache();
                _log.Warning($"Premium-лицензия больше не действительна: {validation.Code}.");
                return LicenseStatus.Free(TranslateValidation(validation.Code, validation.UserMessage));
            }
            return CurrentStatus;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            _log.Warning("Онлайн-проверка Keygen пропущена: " + exception.Message);
            return CurrentStatus;
        }
    }

    // A cached signature is not a substitute for online account validation. Every action that
    // uses Premium data must re-check Keygen and require a freshly signed affirmative answer.
    public async Task<LicenseAuthorizationResult> AuthorizeOnlineAsync(bool requireAdministrator,
        CancellationToken cancellationToken)
    {
        // Unlike CurrentStatus, this requires a fresh online answer every time. The cached status
        // is only returned alongside a refusal, for display.
        if (!_configuration.IsConfigured || !File.Exists(_keyPath))
            return new LicenseAuthorizationResult(false, "Activate a SafeSweep subscription first.", CurrentStatus);

        try
        {
            var key = Encoding.UTF8.GetString(ReadProtected(_keyPath, MaximumProtectedKeyBytes));
            var validation = await ValidateAsync(key, cancellationToken);
            // A signed negative answer and a network or signature failure are told apart by
            // RequestSucceeded. Only the signed negative answer clears the cache and reports Free.
            if (!validation.IsValid || validation.SignedResponse is null)
            {
                if (validation.RequestSucceeded) TryDeleteCache();
                var status = validation.RequestSucceeded
                    ? LicenseStatus.Free(TranslateValidation(validation.Code, validation.UserMessage))
                    : CurrentStatus;
                return new LicenseAuthorizationResult(false, validation.RequestSucceeded
                    ? TranslateValidation(validation.Code, validation.UserMessage)
                    : "SafeSweep could not obtain a signed online authorization. Check your internet connection and try again.",
                    status);
            }

            // A successful authorization also refreshes the cache, so the offline status shown
            // afterwards matches this answer.
            var timing = await SaveCacheAsync(validation, cancellationToken);
            var current = StatusFor(validation.PolicyId, validation.LicenseId, timing.ExpiresAtUtc, timing.ServerNowUtc);
            // Administrator checks test IsAdmin, and ordinary Premium checks test IsPremium, both
            // on the status built from the signed policy.
            if (requireAdministrator ? !current.IsAdmin : !current.IsPremium)
            {
                return new LicenseAuthorizationResult(false, requireAdministrator
                    ? "This signed license does not grant Administrator access."
                    : "This signed license does not grant Premium access.", current);
            }
            return new LicenseAuthorizationResult(true, "Signed online authorization verified.", current);
        }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException exception)
        {
            _log.Warning("Online Premium authorization failed closed: " + exception.Message);
            return new LicenseAuthorizationResult(false,
                "Keygen Cloud is unavailable. Premium actions require an online authorization; standard cleanup remains available.",
                CurrentStatus);
        }
        catch (Exception exception)
        {
            _log.Warning("Online Premium authorization failed closed: " + exception.Message);
            return new LicenseAuthorizationResult(false,
                "Premium authorization could not be verified safely. Try again while connected to the internet.",
                CurrentStatus);
        }
    }

    /// <summary>
    /// Strips everything but letters and digits, uppercases, and regroups a 29-character
    /// "SSP1"-prefixed result into five dashed blocks. For example, "ssp1 abcde fghij-klmno pqrst
    /// uvwxy" becomes "SSP1-ABCDE-FGHIJ-KLMNO-PQRST-UVWXY". Any other input comes back only trimmed
    /// and uppercased, so it still fails ActivationKeyPattern.
    /// </summary>
    public static string NormalizeKey(string value)
    {
        var compact = new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (!compact.StartsWith("SSP1", StringComparison.Ordinal) || compact.Length != 29)
            return value.Trim().ToUpperInvariant();
        // The five blocks start at offsets 4, 9, 14, 19 and 24 of the compact string, each five
        // characters long.
        return "SSP1-" + string.Join('-', Enumerable.Range(0, 5)
            .Select(index => compact.Substring(4 + index * 5, 5)));
    }

    /// <summary>
    /// Tries each configured policy in order. It returns at once on the first transport or
    /// signature failure, or on the first answer whose product and policy relationships match. For
    /// policies [A, B] and a key issued under B, A's signed answer has ScopeMatches false and is
    /// kept as firstFailure, then B's matching answer is returned.
    /// </summary>
    private async Task<KeygenValidation> ValidateAsync(string licenseKey, CancellationToken cancellationToken)
    {
        KeygenValidation? firstFailure = null;
        foreach (var policyId in _configuration.PolicyIds)
        {
            var current = await ValidateForPolicyAsync(licenseKey, policyId, cancellationToken);
            // Stopping on a failed request means one network or HTTP error ends the loop without
            // trying the remaining policies.
            if (!current.RequestSucceeded || current.ScopeMatches) return current;
            firstFailure = current;
        }
        // firstFailure is the signed answer for the first policy. The literal message only appears
        // when PolicyIds is empty, which IsConfigured rules out for every caller.
        return firstFailure ?? KeygenValidation.Failed("Ключ не предназначен для SafeSweep Premium.");
    }

    private async Task<KeygenValidation> ValidateForPolicyAsync(string licenseKey, string policyId, CancellationToken cancellationToken)
    {
        var uri = new Uri(KeygenApiBase, "v1/accounts/" + Uri.EscapeDataString(_configuration.AccountId) +
                                         "/licenses/actions/validate-key");
        // A fresh random nonce from 1 to int.MaxValue - 1 goes into the request body and is also
        // passed to the verifier as expectedNonce, tying the signed answer to this request.
        var nonce = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        var body = BuildValidationRequestBody(licenseKey, _fingerprint, _configuration.ProductId, policyId, nonce);
        using var request = CreateJsonRequest(HttpMethod.Post, uri, body);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // A non-2xx status becomes a failed validation with RequestSucceeded false, carrying
        // Keygen's first error detail when the body has one.
        if (!response.IsSuccessStatusCode) return KeygenValidation.Failed(ReadKeygenError(responseBody, response.StatusCode));
        // Freshness of the signed Date is not required here (requireFreshDate false). The nonce
        // check and the ten-minute tolerance passed inside TryCaptureSignedResponse still apply.
        if (!TryCaptureSignedResponse(request, response, responseBody, out var signed, out var responseError, nonce, false))
        {
            _log.Error("Keygen response signature failed: " + responseError);
            // KeygenResponseVerifier decides from its own error text whether the failure was a
            // clock mismatch. The flag flows out through ActivateAsync so the UI can tell that
            // case apart.
            var clockSkew = KeygenResponseVerifier.IsClockSkewError(responseError);
            return KeygenValidation.Failed(clockSkew
                ? "Дата или время Windows отличаются от времени Keygen. Включите автоматическую установку времени, нажмите «Синхронизировать сейчас» и повторите активацию тем же ключом. Ключ ещё не был использован."
                : "Ответ Keygen не прошёл криптографическую проверку.", clockSkew);
        }

        // Parsed only after the signature check, so every field read below comes from the exact
        // bytes that were verified.
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        if (!root.TryGetProperty("meta", out var meta))
            return KeygenValidation.Failed("Keygen вернул неполный ответ.");
        // A missing "valid" counts as false. A non-boolean value makes GetBoolean throw, which the
        // public callers catch.
        var valid = meta.TryGetProperty("valid", out var validElement) && validElement.GetBoolean();
        var code = meta.TryGetProperty("code", out var codeElement) ? codeElement.GetString() ?? string.Empty : string.Empty;
        // The human-readable detail falls back to the code when absent. It is later passed to
        // TranslateValidation as the fallback text.
        var message = meta.TryGetProperty("detail", out var detail) ? detail.GetString() ?? code : code;
        // An answer without a data object or id is still a successful request, but with an empty
        // LicenseId and ScopeMatches false, so ValidateAsync moves on to the next policy.
        if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("id", out var id))
            return new KeygenValidation(true, false, false, string.Empty, policyId, null, code, message, false, signed);

        var licenseId = id.GetString() ?? string.Empty;
        // The license must be related to the configured product and to the policy that was just
        // queried, not merely to some configured policy.
        var scope = RelationshipsMatch(data, policyId);
        DateTimeOffset? expiresAt = null;
        // The expiry is optional. A null, missing or unparseable value leaves ExpiresAtUtc null,
        // which StatusFor treats as no end date unless SaveCacheAsync adds a purchase term.
        if (data.TryGetProperty("attributes", out var attributes) &&
            attributes.TryGetProperty("expiry", out var expiry) &&
            expiry.ValueKind == JsonValueKind.String &&
            DateTimeOffset.TryParse(expiry.GetString(), out var parsedExpiry))
        {
            expiresAt = parsedExpiry.ToUniversalTime();
        }
        // IsValid is Keygen's verdict AND the local scope match, so a key that Keygen accepts
        // under another product or policy is still treated as invalid.
        return new KeygenValidation(true, valid && scope, scope, licenseId, policyId, expiresAt,
            code, message, false, signed);
    }

    /// <summary>
    /// Registers this fingerprint as a machine of the license, authenticating with the key itself
    /// in a "License" authorization header. The caller must validate again afterwards.
    /// </summary>
    private async Task<(bool Success, string Message)> ActivateMachineAsync(string licenseKey,
        string licenseId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseId)) return (false, "Keygen не вернул идентификатор лицензии.");
        var uri = new Uri(KeygenApiBase, "v1/accounts/" + Uri.EscapeDataString(_configuration.AccountId) + "/machines");
        var body = BuildMachineActivationRequestBody(_fingerprint, licenseId);
        using var request = CreateJsonRequest(HttpMethod.Post, uri, body);
        request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken);
        var responseBody = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // 409 and 422 are both reported as the key already being used on another computer.
            // Every other error status uses Keygen's own detail text.
            var tooManyMachines = response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.UnprocessableEntity;
            return (false, tooManyMachines ? "Этот ключ уже активирован на другом компьютере."
                : ReadKeygenError(responseBody, response.StatusCode));
        }
        // No nonce is expected and the signed body is discarded. Only the signature's success
        // matters here, because the following validation supplies the data that gets stored.
        if (!TryCaptureSignedResponse(request, response, responseBody, out _, out var responseError, null, false))
        {
            _log.Error("Keygen activation signature failed: " + responseError);
            return (false, "Ответ активации Keygen не прошёл цифровую проверку.");
        }
        return (true, "Компьютер активирован.");
    }

    /// <summary>
    /// Builds a JSON:API POST that asks Keygen to sign the response with RSA-SHA256. Without that
    /// header the Keygen-Signature header TryCaptureSignedResponse needs would not be requested.
    /// </summary>
    private HttpRequestMessage CreateJsonRequest(HttpMethod method, Uri uri, byte[] body)
    {
        var request = new HttpRequestMessage(method, uri)
        {
            Content = new ByteArrayContent(body)
        };
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/vnd.api+json");
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/vnd.api+json"));
        request.Headers.TryAddWithoutValidation("Keygen-Accept-Signature", "algorithm=\"rsa-sha256\"");
        // Uses the major.minor.build of the assembly version, or "0.0.0" when the assembly has
        // none.
        var version = typeof(LicenseService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        request.Headers.UserAgent.ParseAdd("SafeSweep/" + version);
        return request;
    }

    /// <summary>
    /// Both callers pass requireFreshDate false, so the default true is never used in this class.
    /// </summary>
    private bool TryCaptureSignedResponse(HttpRequestMessage request, HttpResponseMessage response,
        byte[] body, out SignedKeygenResponse? signed, out string error, long? expectedNonce = null,
        bool requireFreshDate = true)
    {
        signed = null;
        // Each header is looked up among both response and content headers, because Digest and
        // Date can arrive in either collection.
        if (!TryGetHeader(response, "Date", out var date) ||
            !TryGetHeader(response, "Digest", out var digest) ||
            !TryGetHeader(response, "Keygen-Signature", out var signature))
        {
            error = "Required signature headers are missing.";
            return false;
        }
        // Verification covers the request method and URI, the raw body, the Date and Digest
        // headers and the account id, checked against the configured public key with a ten-minute
        // clock tolerance.
        if (!KeygenResponseVerifier.TryVerify(request.Method.Method, request.RequestUri!, body, date, digest,
                signature, _configuration.AccountId, _configuration.RsaPublicKeyDerBase64, TimeSpan.FromMinutes(10),
                expectedNonce, requireFreshDate, out error))
        {
            return false;
        }
        // Stores everything needed to re-run the same verification offline later. The body is kept
        // as base64 so the exact signed bytes survive the JSON cache round trip.
        signed = new SignedKeygenResponse(request.Method.Method, request.RequestUri!.AbsoluteUri,
            Convert.ToBase64String(body), date, digest, signature, _fingerprint);
        return true;
    }

    /// <summary>
    /// Compares case-insensitively. A missing relationships object, or a missing product or policy
    /// id, yields false.
    /// </summary>
    private bool RelationshipsMatch(JsonElement data, string policyId)
    {
        if (!data.TryGetProperty("relationships", out var relationships)) return false;
        return string.Equals(RelationshipId(relationships, "product"), _configuration.ProductId, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(RelationshipId(relationships, "policy"), policyId, StringComparison.OrdinalIgnoreCase);
    }

    private static string? RelationshipId(JsonElement relationships, string name)
    {
        // Returns null when any level is missing. A present id that is not a JSON string makes
        // GetString throw, which every caller catches.
        return relationships.TryGetProperty(name, out var relationship) &&
               relationship.TryGetProperty("data", out var data) &&
               data.TryGetProperty("id", out var id)
            ? id.GetString()
            : null;
    }

    /// <summary>
    /// Rebuilds the license status with no network. It decrypts the cache, re-verifies the stored
    /// signature, re-reads the signed body, and derives expiry and "now" from signed and cached
    /// values. Every check that fails returns a Free status with a reason, and any exception is
    /// logged and also yields Free.
    /// </summary>
    private LicenseStatus ReadCachedStatus()
    {
        if (!_configuration.IsConfigured || !File.Exists(_cachePath))
        {
            return LicenseStatus.Free(_configuration.IsConfigured
                ? "Доступна стандартная очистка"
                : "Keygen ожидает настройки автора");
        }
        try
        {
            var cache = DeserializeCache(ReadProtected(_cachePath, MaximumProtectedCacheBytes));
            // A record from another fingerprint, such as a file copied from another user or
            // machine, or one with Valid false, is rejected before any signature work.
            if (cache is null || cache.Response.Fingerprint != _fingerprint || !cache.Valid)
                return LicenseStatus.Free("Локальная лицензия не прошла проверку");
            var signed = cache.Response;
            var body = Convert.FromBase64String(signed.BodyBase64);
            // Records that lack CachedAtWindowsUtc need their signed Date within OfflineLease
            // (three days). Records that have it skip the freshness check here and are limited by
            // the elapsed-time check below instead.
            var offlineVerified = cache.CachedAtWindowsUtc is null
                ? KeygenResponseVerifier.TryVerify(signed.Method, new Uri(signed.RequestUri), body, signed.Date,
                    signed.Digest, signed.Signature, _configuration.AccountId,
                    _configuration.RsaPublicKeyDerBase64, OfflineLease, out _)
                : KeygenResponseVerifier.TryVerify(signed.Method, new Uri(signed.RequestUri), body, signed.Date,
                    signed.Digest, signed.Signature, _configuration.AccountId,
                    _configuration.RsaPublicKeyDerBase64, TimeSpan.Zero, null,
                    requireFreshDate: false, error: out _);
            if (!offlineVerified)
                return LicenseStatus.Free("Подключитесь к интернету для обновления лицензии");
            // The signed Date is the server's clock at signing. It becomes the anchor for both the
            // purchase term and the computed current time.
            if (!DateTimeOffset.TryParse(signed.Date, out var signedAt)) return LicenseStatus.Free("Локальная лицензия не прошла проверку");
            signedAt = signedAt.ToUniversalTime();
            // If the Windows clock moved backwards after the signed response was cached,
            // never extend the paid period. Use only the elapsed time (clamped at zero) from
            // the cache write, and only within the same 72h lease as offline validation.
            var renderingNowUtc = DateTimeOffset.UtcNow;
            // Signed at S, and cache written locally at W. With the local clock now at W+34h,
            // elapsed is 34h and "now" becomes S+34h. One minute backwards gives -1m, clamped to
            // zero, so "now" is S. Five minutes backwards, or more than three days forward, drops
            // to Free.
            if (cache.CachedAtWindowsUtc is { } cachedAtWindowsUtc)
            {
                var elapsed = DateTimeOffset.UtcNow - cachedAtWindowsUtc;
                if (elapsed < -TimeSpan.FromMinutes(2) || elapsed > OfflineLease)
                    return LicenseStatus.Free("Подключитесь к интернету для обновления лицензии");
                if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
                renderingNowUtc = signedAt + elapsed;
            }
            // The cached LicenseId and PolicyId fields are not trusted on their own. The signed
            // body must itself say valid true and name the same license id.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // valid must be the JSON literal true. A string or number there fails this check even
            // if it looks truthy.
            if (!root.TryGetProperty("meta", out var meta) ||
                !meta.TryGetProperty("valid", out var valid) ||
                valid.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("id", out var signedLicenseId) ||
                !string.Equals(signedLicenseId.GetString(), cache.LicenseId, StringComparison.OrdinalIgnoreCase) ||
                !data.TryGetProperty("relationships", out var relationships))
            {
                return LicenseStatus.Free("Локальная лицензия не прошла проверку");
            }
            // The policy comes from the signed body, must be one of the configured PolicyIds, and
            // must appear together with the configured product.
            var signedPolicyId = RelationshipId(relationships, "policy");
            if (string.IsNullOrWhiteSpace(signedPolicyId) ||
                !_configuration.PolicyIds.Contains(signedPolicyId, StringComparer.OrdinalIgnoreCase) ||
                !RelationshipsMatch(data, signedPolicyId))
            {
                return LicenseStatus.Free("Локальная лицензия не прошла проверку");
            }
            DateTimeOffset? attributeExpiry = null;
            if (data.TryGetProperty("attributes", out var attributes) &&
                attributes.TryGetProperty("expiry", out var expiry) &&
                expiry.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(expiry.GetString(), out var parsed))
            {
                attributeExpiry = parsed.ToUniversalTime();
            }
            // Only the one-day and seven-day policies get a local purchase term. Lifetime, monthly
            // and administrator policies keep the signed attribute expiry.
            var leaseDuration = _configuration.IsOneDayPolicy(signedPolicyId) ? TimeSpan.FromDays(1)
                : _configuration.IsSevenDayPolicy(signedPolicyId) ? TimeSpan.FromDays(7) : (TimeSpan?)null;
            if (leaseDuration is { } days)
            {
                // For a seven-day policy signed at S with a signed expiry of S+30d, purchaseLease
                // is S+7d and replaces the later attribute.
                var purchaseLease = signedAt.Add(days);
                // Cap only when the signed leases are unambiguously the shorter home plan.
                // A signed lifetime response with a newer attribute expiry remains authoritative.
                if (attributeExpiry is null || purchaseLease < attributeExpiry.Value)
                    attributeExpiry = purchaseLease;
            }
            // The expiry computed in SaveCacheAsync can only shorten the result, never extend it
            // past what the signed body allows.
            if (cache.ExpiresAtUtc is { } cachedExpiry &&
                (attributeExpiry is null || cachedExpiry < attributeExpiry.Value))
            {
                attributeExpiry = cachedExpiry;
            }
            // The comparison uses the computed "now" (signed time plus elapsed local time), not
            // the raw local clock. The status expires exactly at the expiry instant.
            if (attributeExpiry is { } expiresAt && expiresAt <= renderingNowUtc)
                return LicenseStatus.Free("Срок действия подписки закончился");
            return StatusFor(signedPolicyId, cache.LicenseId, attributeExpiry, renderingNowUtc);
        }
        catch (Exception exception)
        {
            _log.Warning("Не удалось проверить Keygen-кэш: " + exception.Message);
            return LicenseStatus.Free("Локальная лицензия недоступна");
        }
    }

    /// <summary>
    /// Stores the cache record and returns the expiry and server time used for status. For day and
    /// week policies the expiry is the earliest of Keygen's expiry, signed Date plus the term, and
    /// a cached expiry for the same license. Signed at T on a seven-day policy gives T+7d. A
    /// refresh signed at T+2d computes T+9d but keeps T+7d, so refreshes never restart the term.
    /// </summary>
    private async Task<LicenseTiming> SaveCacheAsync(KeygenValidation validation, CancellationToken cancellationToken)
    {
        var expiresAtUtc = validation.ExpiresAtUtc;
        var leaseDuration = _configuration.IsOneDayPolicy(validation.PolicyId) ? TimeSpan.FromDays(1)
            : _configuration.IsSevenDayPolicy(validation.PolicyId) ? TimeSpan.FromDays(7) : (TimeSpan?)null;
        // Keygen's day-pass and seven-day-pass policies intentionally do not expire when a tampered
        // client clock is close enough to pass Keygen Date validation. SafeSweep therefore owns
        // their two local purchase terms, while previously signed lifetime responses are unaffected.
        if (leaseDuration is { } days && validation.SignedResponse is not null &&
            DateTimeOffset.TryParse(validation.SignedResponse.Date, out var signedAt))
        {
            var purchaseLease = signedAt.ToUniversalTime().Add(days);
            // An absent Keygen expiry is replaced by the purchase term. A present one is replaced
            // only when the term ends earlier.
            if (expiresAtUtc is null || purchaseLease < expiresAtUtc.Value) expiresAtUtc = purchaseLease;
            try
            {
                // Reading the old cache is best effort. If it is missing, corrupt or
                // undecryptable, the term counted from this response's date stands.
                if (File.Exists(_cachePath) &&
                    DeserializeCache(ReadProtected(_cachePath, MaximumProtectedCacheBytes)) is
                    { LicenseId: var cachedLicenseId, ExpiresAtUtc: { } cachedExpiry } &&
                    cachedLicenseId == validation.LicenseId &&
                    (expiresAtUtc is null || cachedExpiry < expiresAtUtc.Value))
                {
                    expiresAtUtc = cachedExpiry;
                }
            }
            catch { }
        }
        // Local clock at write time. ReadCachedStatus measures elapsed time from this value, not
        // from the signed Date.
        var cachedAtWindowsUtc = DateTimeOffset.UtcNow;
        // The null-forgiving operator relies on every caller checking SignedResponse for null
        // before calling.
        var cache = new KeygenCache(true, validation.LicenseId, validation.PolicyId, expiresAtUtc,
            cachedAtWindowsUtc, validation.SignedResponse!);
        await StoreProtectedAsync(_cachePath, SerializeCache(cache), cancellationToken);
        // Server time for the status comes from the signed Date. If that cannot be parsed, the
        // local write time is used.
        var serverNowUtc = DateTimeOffset.TryParse(validation.SignedResponse?.Date, out var signedAtResponse)
            ? signedAtResponse.ToUniversalTime()
            : cachedAtWindowsUtc;
        return new LicenseTiming(expiresAtUtc, serverNowUtc);
    }

    /// <summary>
    /// Produces {"meta":{"key","nonce","scope":{"fingerprint","product","policy"}}}. The writer is
    /// disposed in the inner block so its buffered output is flushed into the stream before
    /// ToArray.
    /// </summary>
    private static byte[] BuildValidationRequestBody(string licenseKey, string fingerprint,
        string productId, string policyId, long nonce)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("meta");
            writer.WriteStartObject();
            writer.WriteString("key", licenseKey);
            writer.WriteNumber("nonce", nonce);
            writer.WritePropertyName("scope");
            writer.WriteStartObject();
            writer.WriteString("fingerprint", fingerprint);
            writer.WriteString("product", productId);
            writer.WriteString("policy", policyId);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Produces a JSON:API "machines" resource with the fingerprint attribute and a relationship to
    /// the license by id. The inner using flushes the writer before ToArray, as in
    /// BuildValidationRequestBody.
    /// </summary>
    private static byte[] BuildMachineActivationRequestBody(string fingerprint, string licenseId)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WriteString("type", "machines");
            writer.WritePropertyName("attributes");
            writer.WriteStartObject();
            writer.WriteString("fingerprint", fingerprint);
            writer.WriteEndObject();
            writer.WritePropertyName("relationships");
            writer.WriteStartObject();
            writer.WritePropertyName("license");
            writer.WriteStartObject();
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WriteString("type", "licenses");
            writer.WriteString("id", licenseId);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Writes camelCase names and explicit nulls for the optional fields. DeserializeCache reads
    /// exactly these names, and PascalCase too.
    /// </summary>
    private static byte[] SerializeCache(KeygenCache cache)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("valid", cache.Valid);
            writer.WriteString("licenseId", cache.LicenseId);
            if (cache.PolicyId is null) writer.WriteNull("policyId");
            else writer.WriteString("policyId", cache.PolicyId);
            if (cache.ExpiresAtUtc is null) writer.WriteNull("expiresAtUtc");
            else writer.WriteString("expiresAtUtc", cache.ExpiresAtUtc.Value);
            if (cache.CachedAtWindowsUtc is null) writer.WriteNull("cachedAtWindowsUtc");
            else writer.WriteString("cachedAtWindowsUtc", cache.CachedAtWindowsUtc.Value);
            writer.WritePropertyName("response");
            writer.WriteStartObject();
            writer.WriteString("method", cache.Response.Method);
            writer.WriteString("requestUri", cache.Response.RequestUri);
            writer.WriteString("bodyBase64", cache.Response.BodyBase64);
            writer.WriteString("date", cache.Response.Date);
            writer.WriteString("digest", cache.Response.Digest);
            writer.WriteString("signature", cache.Response.Signature);
            writer.WriteString("fingerprint", cache.Response.Fingerprint);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Returns null when the root is not an object, when valid is not a boolean, or when licenseId
    /// or any of the seven response strings is missing or blank. Invalid JSON throws instead, and
    /// callers catch it. The optional policy, expiry and write-time fields are ignored when they
    /// have the wrong kind.
    /// </summary>
    private static KeygenCache? DeserializeCache(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !TryGetCacheProperty(root, "valid", out var validElement) ||
            validElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !TryReadCacheString(root, "licenseId", out var licenseId) ||
            !TryGetCacheProperty(root, "response", out var responseElement) ||
            responseElement.ValueKind != JsonValueKind.Object ||
            !TryReadCacheString(responseElement, "method", out var method) ||
            !TryReadCacheString(responseElement, "requestUri", out var requestUri) ||
            !TryReadCacheString(responseElement, "bodyBase64", out var bodyBase64) ||
            !TryReadCacheString(responseElement, "date", out var date) ||
            !TryReadCacheString(responseElement, "digest", out var digest) ||
            !TryReadCacheString(responseElement, "signature", out var signature) ||
            !TryReadCacheString(responseElement, "fingerprint", out var fingerprint))
        {
            return null;
        }
        string? policyId = null;
        // A non-string policyId, including an explicit null, leaves PolicyId null.
        if (TryGetCacheProperty(root, "policyId", out var policyElement) && policyElement.ValueKind == JsonValueKind.String)
            policyId = policyElement.GetString();
        DateTimeOffset? expiresAtUtc = null;
        if (TryGetCacheProperty(root, "expiresAtUtc", out var expiryElement) &&
            expiryElement.ValueKind == JsonValueKind.String &&
            expiryElement.TryGetDateTimeOffset(out var expiresAt))
        {
            expiresAtUtc = expiresAt.ToUniversalTime();
        }
        // A missing write time sends ReadCachedStatus into its stricter three-day signature-age
        // check.
        DateTimeOffset? cachedAtWindowsUtc = null;
        if (TryGetCacheProperty(root, "cachedAtWindowsUtc", out var cachedAtElement) &&
            cachedAtElement.ValueKind == JsonValueKind.String &&
            cachedAtElement.TryGetDateTimeOffset(out var cachedAt))
        {
            cachedAtWindowsUtc = cachedAt.ToUniversalTime();
        }
        return new KeygenCache(validElement.GetBoolean(), licenseId, policyId, expiresAtUtc, cachedAtWindowsUtc,
            new SignedKeygenResponse(method, requestUri, bodyBase64, date, digest, signature, fingerprint));
    }

    /// <summary>
    /// Whitespace-only or empty strings count as missing, so a blanked field invalidates the whole
    /// record.
    /// </summary>
    private static bool TryReadCacheString(JsonElement parent, string name, out string value)
    {
        value = string.Empty;
        if (!TryGetCacheProperty(parent, name, out var element) || element.ValueKind != JsonValueKind.String)
            return false;
        value = element.GetString() ?? string.Empty;
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Accepts either "licenseId" or "LicenseId". The Pascal form only uppercases the first
    /// character, and camelName must be non-empty.
    /// </summary>
    private static bool TryGetCacheProperty(JsonElement parent, string camelName, out JsonElement value)
    {
        if (parent.TryGetProperty(camelName, out value)) return true;
        var pascalName = char.ToUpperInvariant(camelName[0]) + camelName[1..];
        return parent.TryGetProperty(pascalName, out value);
    }

    /// <summary>
    /// Round-trips both request bodies and a cache record through their writers and readers,
    /// returning false on the first mismatch. A missing property makes GetProperty throw rather
    /// than return false.
    /// </summary>
    internal static bool RunJsonCodecSelfTest()
    {
        var id = Guid.NewGuid().ToString();
        var policy = Guid.NewGuid().ToString();
        var body = BuildValidationRequestBody("SSP1-TEST", "self-test-fingerprint", id, policy, 123456789);
        using (var document = JsonDocument.Parse(body))
        {
            var meta = document.RootElement.GetProperty("meta");
            var scope = meta.GetProperty("scope");
            if (meta.GetProperty("key").GetString() != "SSP1-TEST" ||
                meta.GetProperty("nonce").GetInt64() != 123456789 ||
                scope.GetProperty("fingerprint").GetString() != "self-test-fingerprint" ||
                scope.GetProperty("product").GetString() != id || scope.GetProperty("policy").GetString() != policy)
            {
                return false;
            }
        }

        // Checks only the fingerprint and the license id inside the machine body. The type fields
        // are not compared.
        using (var document = JsonDocument.Parse(BuildMachineActivationRequestBody("self-test-fingerprint", "self-test-license")))
        {
            var data = document.RootElement.GetProperty("data");
            if (data.GetProperty("attributes").GetProperty("fingerprint").GetString() != "self-test-fingerprint" ||
                data.GetProperty("relationships").GetProperty("license").GetProperty("data").GetProperty("id").GetString() !=
                    "self-test-license")
            {
                return false;
            }
        }

        // The expiry is one hour ahead and the write time is now. Both must survive serialization
        // to the same instant for the equality below.
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        var writeTime = DateTimeOffset.UtcNow;
        var cache = new KeygenCache(true, "self-test-license", policy, expires, writeTime,
            new SignedKeygenResponse("POST", "https://api.keygen.sh/test", "e30=", "date",
                "digest", "signature", "self-test-fingerprint"));
        var roundTrip = DeserializeCache(SerializeCache(cache));
        // Response is a record, so == compares all seven strings by value, not by reference.
        return roundTrip is not null && roundTrip.Valid == cache.Valid &&
               roundTrip.LicenseId == cache.LicenseId && roundTrip.PolicyId == cache.PolicyId &&
               roundTrip.ExpiresAtUtc == cache.ExpiresAtUtc && roundTrip.CachedAtWindowsUtc == cache.CachedAtWindowsUtc &&
               roundTrip.Response == cache.Response;
    }

    /// <summary>
    /// Encrypts with DPAPI for the current Windows user, so only the same account can decrypt. It
    /// then writes the bytes to a unique temp file in the target directory and moves it over the
    /// target.
    /// </summary>
    private static async Task StoreProtectedAsync(string path, byte[] data, CancellationToken cancellationToken)
    {
        var protectedData = ProtectedData.Protect(data, DpapiEntropy, DataProtectionScope.CurrentUser);
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))
                            ?? throw new InvalidOperationException("The protected storage path is invalid.");
            Directory.CreateDirectory(directory);
            // A reparse point at the target is refused before anything is written, and
            // ReadProtected refuses one on read as well.
            if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Protected storage cannot use a reparse point.");
            // Never truncate the protected copy of the last successful activation. A crash or
            // power loss while writing in place could otherwise destroy the only local credential.
            var temporaryPath = Path.Combine(directory, $".safesweep-protected-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew fails if the temp name already exists. WriteThrough plus
                // Flush(flushToDisk: true) push the encrypted bytes to disk before the move.
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                                 FileShare.None, MaximumProtectedKeyBytes, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(protectedData, cancellationToken);
                    await stream.FlushAsync(cancellationToken);
                    stream.Flush(flushToDisk: true);
                }
                // The file is fully written and flushed before it replaces the prior protected
                // copy. This also prevents a hard link outside the SafeSweep directory.
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file no longer exists and the delete does
                // nothing. After a failure it removes the partial file, and any error from that
                // cleanup is ignored.
                try { File.Delete(temporaryPath); } catch { }
            }
        }
        finally
        {
            // Only the encrypted copy is wiped here. The caller owns the plaintext array passed
            // in.
            CryptographicOperations.ZeroMemory(protectedData);
        }
    }

    /// <summary>
    /// Checks existence, length (1 to maximumBytes) and the reparse-point flag before reading,
    /// throwing InvalidDataException on any failure. Unprotect throws for data from another user or
    /// with different entropy, and callers turn both into Free status or false.
    /// </summary>
    private static byte[] ReadProtected(string path, int maximumBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > maximumBytes ||
            info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("Protected license storage is missing or invalid.");
        var protectedData = File.ReadAllBytes(path);
        try { return ProtectedData.Unprotect(protectedData, DpapiEntropy, DataProtectionScope.CurrentUser); }
        finally { CryptographicOperations.ZeroMemory(protectedData); }
    }

    private void TryDeleteCache()
    {
        // Only the cache is removed, so the stored key stays and a later refresh or authorization
        // can rebuild the cache. Failures are logged, not thrown.
        try { if (File.Exists(_cachePath)) File.Delete(_cachePath); }
        catch (Exception exception) { _log.Warning("Не удалось сбросить Keygen-кэш: " + exception.Message); }
    }

    private static bool TryGetHeader(HttpResponseMessage response, string name, out string value)
    {
        // Response headers are searched first, then content headers. Multiple values are joined
        // with commas into one string.
        if (response.Headers.TryGetValues(name, out var values) || response.Content.Headers.TryGetValues(name, out values))
        {
            value = string.Join(",", values);
            return true;
        }
        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Returns the detail of the first entry in a JSON:API "errors" array. A non-JSON body, a
    /// non-array "errors", or an empty array falls through to a message naming the numeric status
    /// code.
    /// </summary>
    private static string ReadKeygenError(byte[] body, HttpStatusCode statusCode)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("errors", out var errors) && errors.GetArrayLength() > 0)
            {
                var first = errors[0];
                if (first.TryGetProperty("detail", out var detail))
                    return detail.GetString() ?? $"Keygen HTTP {(int)statusCode}.";
            }
        }
        catch { }
        return $"Keygen ответил с кодом {(int)statusCode}.";
    }

    /// <summary>
    /// Codes meaning the license exists but this fingerprint has no machine yet. Only these let
    /// ActivateAsync call ActivateMachineAsync.
    /// </summary>
    private static bool IsActivationRequired(string code) =>
        code is "FINGERPRINT_SCOPE_MISMATCH" or "MACHINE_SCOPE_MISMATCH" or "NO_MACHINES" or "NO_MACHINE";

    /// <summary>
    /// Maps known Keygen codes to fixed user messages. Unknown codes use Keygen's detail, and when
    /// that is blank a generic invalid-key message.
    /// </summary>
    private static string TranslateValidation(string code, string fallback) => code switch
    {
        "EXPIRED" => "Срок действия подписки закончился.",
        "SUSPENDED" or "BANNED" => "Лицензия приостановлена продавцом.",
        "TOO_MANY_MACHINES" or "MACHINE_LIMIT_EXCEEDED" or "FINGERPRINT_SCOPE_MISMATCH" => "Ключ уже привязан к другому компьютеру.",
        "PRODUCT_SCOPE_MISMATCH" or "POLICY_SCOPE_MISMATCH" => "Ключ не предназначен для SafeSweep Premium.",
        _ => string.IsNullOrWhiteSpace(fallback) ? "Ключ недействителен." : fallback
    };

    /// <summary>
    /// Hashes the 64-bit-view MachineGuid together with the current user's SID into a 64-character
    /// lowercase hex string. Two Windows accounts on one PC therefore get different fingerprints
    /// and separate activations.
    /// </summary>
    private static string CreateMachineFingerprint()
    {
        string machineGuid = "unknown-machine";
        try
        {
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key, a missing value or a registry exception keeps the fixed fallback, so
            // the fingerprint still differs per user through the SID.
            machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? machineGuid;
        }
        catch { }
        var userSid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        var payload = Encoding.UTF8.GetBytes("SafeSweep|Keygen|v1|" + machineGuid + "|" + userSid);
        return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps up to eight characters for display. "abcdef12-3456" becomes "ABCDEF12", while values
    /// of eight or fewer characters are returned as-is without uppercasing.
    /// </summary>
    private static string ShortId(string value) =>
        value.Length <= 8 ? value : value[..8].ToUpperInvariant();

    /// <summary>
    /// Accepts "SSP1" followed by exactly five dash-separated blocks of five characters from A–Z
    /// and 2–7, so normalized keys that contain 0, 1, 8 or 9 are rejected.
    /// </summary>
    [GeneratedRegex("^SSP1(?:-[A-Z2-7]{5}){5}$", RegexOptions.CultureInvariant)]
    private static partial Regex ActivationKeyPattern();

    /// <summary>
    /// Only the configured administrator policy yields Administrator. Every other policy, including
    /// an unknown one, yields Premium.
    /// </summary>
    private LicenseStatus StatusFor(string? policyId, string licenseId,
        DateTimeOffset? expiresAtUtc = null, DateTimeOffset? serverNowUtc = null) =>
        _configuration.IsAdminPolicy(policyId)
            ? LicenseStatus.Administrator(ShortId(licenseId), expiresAtUtc, serverNowUtc)
            : LicenseStatus.Premium(ShortId(licenseId), expiresAtUtc, serverNowUtc);

    /// <summary>
    /// PolicyId may list several policy ids. The optional special ids pick out which of those get a
    /// one-day, seven-day, monthly or administrator meaning, and IsConfigured requires each
    /// non-empty one to appear in that list.
    /// </summary>
    public sealed record KeygenConfiguration(string AccountId, string ProductId, string PolicyId, string RsaPublicKeyDerBase64,
        string OneDayPolicyId = "", string AdminPolicyId = "", string OneMonthPolicyId = "",
        string SevenDayPolicyId = "")
    {
        /// <summary>
        /// Recomputed on every access. "a; B |a" splits into "a", "B", "a", and case-insensitive
        /// de-duplication keeps ["a", "B"], preserving first occurrence order.
        /// </summary>
        public IReadOnlyList<string> PolicyIds => PolicyId
            .Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        /// <summary>
        /// The first listed policy that is none of the four special ones, or empty when every
        /// listed policy is special.
        /// </summary>
        public string LifetimePolicyId => PolicyIds.FirstOrDefault(value =>
            !string.Equals(value, OneDayPolicyId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, SevenDayPolicyId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, OneMonthPolicyId, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, AdminPolicyId, StringComparison.OrdinalIgnoreCase)) ?? string.Empty;

        /// <summary>
        /// Recomputed on each access, including an RSA key import. The "UNCONFIGURED" defaults from
        /// FromAssembly fail the Guid parse, so a build without metadata is never configured.
        /// </summary>
        public bool IsConfigured =>
            Guid.TryParse(AccountId, out _)
            && Guid.TryParse(ProductId, out _)
            && PolicyIds.Count > 0
            && PolicyIds.All(value => Guid.TryParse(value, out _))
            && (string.IsNullOrWhiteSpace(OneDayPolicyId) || PolicyIds.Contains(OneDayPolicyId, StringComparer.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(SevenDayPolicyId) || PolicyIds.Contains(SevenDayPolicyId, StringComparer.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(OneMonthPolicyId) || PolicyIds.Contains(OneMonthPolicyId, StringComparer.OrdinalIgnoreCase))
            && (string.IsNullOrWhiteSpace(AdminPolicyId) || PolicyIds.Contains(AdminPolicyId, StringComparer.OrdinalIgnoreCase))
            && TryDecodePublicKey(RsaPublicKeyDerBase64);

        /// <summary>
        /// An empty special id never matches, so a null or empty policyId can never be taken for a
        /// special policy.
        /// </summary>
        public bool IsOneDayPolicy(string? policyId) =>
            !string.IsNullOrWhiteSpace(OneDayPolicyId) && string.Equals(policyId, OneDayPolicyId, StringComparison.OrdinalIgnoreCase);
        public bool IsSevenDayPolicy(string? policyId) =>
            !string.IsNullOrWhiteSpace(SevenDayPolicyId) && string.Equals(policyId, SevenDayPolicyId, StringComparison.OrdinalIgnoreCase);
        public bool IsOneMonthPolicy(string? policyId) =>
            !string.IsNullOrWhiteSpace(OneMonthPolicyId) && string.Equals(policyId, OneMonthPolicyId, StringComparison.OrdinalIgnoreCase);
        public bool IsAdminPolicy(string? policyId) =>
            !string.IsNullOrWhiteSpace(AdminPolicyId) && string.Equals(policyId, AdminPolicyId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Reads AssemblyMetadata attributes into a dictionary. Two attributes with the same key
        /// make ToDictionary throw, and missing keys take the defaults shown.
        /// </summary>
        public static KeygenConfiguration FromAssembly()
        {
            var metadata = typeof(LicenseService).Assembly
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .Cast<System.Reflection.AssemblyMetadataAttribute>()
                .ToDictionary(attribute => attribute.Key, attribute => attribute.Value ?? string.Empty);
            return new KeygenConfiguration(
                metadata.GetValueOrDefault("SafeSweepKeygenAccountId", "UNCONFIGURED"),
                metadata.GetValueOrDefault("SafeSweepKeygenProductId", "UNCONFIGURED"),
                metadata.GetValueOrDefault("SafeSweepKeygenPolicyId", "UNCONFIGURED"),
                metadata.GetValueOrDefault("SafeSweepKeygenRsaPublicKey", string.Empty),
                metadata.GetValueOrDefault("SafeSweepKeygenOneDayPolicyId", string.Empty),
                metadata.GetValueOrDefault("SafeSweepKeygenAdminPolicyId", string.Empty),
                metadata.GetValueOrDefault("SafeSweepKeygenOneMonthPolicyId", string.Empty),
                metadata.GetValueOrDefault("SafeSweepKeygenSevenDayPolicyId", string.Empty));
        }

        private static bool TryDecodePublicKey(string value)
        {
            try
            {
                using var rsa = RSA.Create();
                // Expects base64 DER SubjectPublicKeyInfo. Bad base64 or an unparseable key throws
                // and yields false, and keys under 2048 bits are also rejected.
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(value), out _);
                return rsa.KeySize >= 2048;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// Everything needed to run the response signature check again offline: method, absolute URI,
    /// base64 body, the three signature headers, and the fingerprint the response was captured for.
    /// </summary>
    private sealed record SignedKeygenResponse(string Method, string RequestUri, string BodyBase64,
        string Date, string Digest, string Signature, string Fingerprint);

    /// <summary>
    /// Only SaveCacheAsync writes Valid true. CachedAtWindowsUtc is the local write time that
    /// ReadCachedStatus uses for elapsed-time limits.
    /// </summary>
    private sealed record KeygenCache(bool Valid, string LicenseId, string? PolicyId, DateTimeOffset? ExpiresAtUtc,
        DateTimeOffset? CachedAtWindowsUtc, SignedKeygenResponse Response);

    /// <summary>
    /// ExpiresAtUtc is the possibly capped expiry. ServerNowUtc is the signed Date, or the local
    /// time when that cannot be parsed.
    /// </summary>
    private sealed record LicenseTiming(DateTimeOffset? ExpiresAtUtc, DateTimeOffset ServerNowUtc);

    /// <summary>
    /// RequestSucceeded separates a signed Keygen verdict from a transport, HTTP or signature
    /// failure. Callers delete the cache or report Free only for a signed verdict, never for a
    /// failure.
    /// </summary>
    private sealed record KeygenValidation(bool RequestSucceeded, bool IsValid, bool ScopeMatches,
        string LicenseId, string PolicyId, DateTimeOffset? ExpiresAtUtc,
        string Code, string UserMessage, bool IsClockSkew, SignedKeygenResponse? SignedResponse)
    {
        /// <summary>
        /// A failure carries no license id, policy, code or signed response, and RequestSucceeded
        /// false stops ValidateAsync's policy loop.
        /// </summary>
        public static KeygenValidation Failed(string message, bool isClockSkew = false) =>
            new(false, false, false, string.Empty, string.Empty, null, string.Empty, message, isClockSkew, null);
    }
}
