/*
 * Checks the Keygen releases endpoint for a newer stable build, downloads its package, and checks
 * the file against the release's SHA-256 before the in-place updater is given it. CheckAsync sends
 * a GET that asks for a signed response, verifies the signature, and lets SelectLatestUpdate pick
 * the highest acceptable version. DownloadAsync does the same for the artifact endpoint, reads the
 * redirect link from the verified JSON, and streams the file through
 * GetTrustedDownloadResponseAsync, which checks each hop against IsTrustedDownloadHost. Bytes go
 * to a ".download" file that is renamed only after its hash matches. Both HttpClients are static
 * and shared by every instance.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SafeSweep.Models;

namespace SafeSweep.Services;

public sealed partial class UpdateService
{
    /// <summary>
    /// Upper bound of 1 GiB (1,073,741,824 bytes), applied both to sizes in the release metadata
    /// and to the bytes actually received.
    /// </summary>
    private const long MaximumInstallerBytes = 1024L * 1024L * 1024L;
    /// <summary>
    /// Every API request URI in this class is built by resolving a relative "v1/accounts/..." path
    /// against this base, so DownloadRequestUri always points at the API host, as the JSON
    /// self-test checks.
    /// </summary>
    private static readonly Uri KeygenApiBase = new("https://api.keygen.sh/");
    /// <summary>
    /// Automatic redirects are off, so a 3xx from the API comes back as-is and is never followed.
    /// Because responses are read with ResponseContentRead, the 20-second timeout covers the whole
    /// body.
    /// </summary>
    private static readonly HttpClient ApiHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };
    /// <summary>
    /// Separate client for the file transfer, with a 10-minute timeout for large packages.
    /// Automatic redirects are off so that GetTrustedDownloadResponseAsync can follow each hop
    /// itself after checking the host.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Supplies the account and product IDs used in every URI and the public key passed to response
    /// verification.
    /// </summary>
    private readonly LicenseService.KeygenConfiguration _configuration;
    private readonly AppLog _log;
    /// <summary>
    /// Built from the same log in the constructor; the prepare and launch calls below reach it only
    /// through this service.
    /// </summary>
    private readonly InPlaceUpdateService _inPlaceUpdateService;

    public UpdateService(LicenseService.KeygenConfiguration configuration, AppLog log)
    {
        _configuration = configuration;
        _log = log;
        _inPlaceUpdateService = new InPlaceUpdateService(log);
    }

    public Version CurrentVersion => NormalizeVersion(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>
    /// Returns null when no configuration is set, when the endpoint answers 404, or when no release
    /// qualifies. Other HTTP failures and failed signature checks throw instead.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken)
    {
        if (!_configuration.IsConfigured)
        {
            return null;
        }

        // Asks for at most 25 releases of the configured product. Selection considers only the
        // entries on this one page.
        Uri requestUri = new(KeygenApiBase, $"v1/accounts/{Uri.EscapeDataString(_configuration.AccountId)}/releases" +
            $"?product={Uri.EscapeDataString(_configuration.ProductId)}&limit=25");
        using HttpRequestMessage request = CreateSignedRequest(requestUri);
        using HttpResponseMessage response = await ApiHttp.SendAsync(
            request,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);
        byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // A 404 means "no updates" rather than an error, and it returns before any signature
        // check.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Keygen update check returned HTTP {(int)response.StatusCode}.");
        }

        // Verification runs before any parsing, so SelectLatestUpdate only ever sees bytes that
        // passed TryVerifySignedResponse.
        if (!TryVerifySignedResponse(request, response, body, out string verificationError))
        {
            throw new CryptographicException("Keygen update response failed verification: " + verificationError);
        }

        UpdateInfo? update = SelectLatestUpdate(body, CurrentVersion, _configuration);
        if (update is not null)
        {
            _log.Info($"SafeSweep update {update.VersionText} is available.");
        }

        return update;
    }

    /// <summary>
    /// Returns the full path of the verified package in the local application data Updates folder.
    /// The artifact endpoint answers with JSON holding the real file link, and that link must be
    /// HTTPS on an accepted host before anything is fetched from it.
    /// </summary>
    public async Task<string> DownloadAsync(
        UpdateInfo update,
        IProgress<UpdateDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        using HttpRequestMessage artifactRequest = CreateSignedRequest(update.DownloadRequestUri);
        // Asks the API to describe the artifact in a JSON body instead of answering with a
        // redirect; the data.links.redirect parsing below reads that body.
        artifactRequest.Headers.TryAddWithoutValidation("Prefer", "no-redirect");
        using HttpResponseMessage artifactResponse = await ApiHttp.SendAsync(
            artifactRequest,
            HttpCompletionOption.ResponseContentRead,
            cancellationToken);
        byte[] artifactBody = await artifactResponse.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!artifactResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException(
                $"Keygen download request returned HTTP {(int)artifactResponse.StatusCode}.");
        }
        // The artifact JSON is verified like the release list, so the redirect link is read only
        // from a body that passed the signature check.
        if (!TryVerifySignedResponse(artifactRequest, artifactResponse, artifactBody, out string artifactError))
        {
            throw new CryptographicException("Keygen download response failed verification: " + artifactError);
        }

        using JsonDocument document = JsonDocument.Parse(artifactBody);
        // A missing data, links or redirect property, a non-string or relative value, a scheme
        // other than HTTPS, or a host rejected by IsTrustedDownloadHost all end in the same
        // InvalidDataException.
        if (!document.RootElement.TryGetProperty("data", out JsonElement artifactRoot) ||
            !artifactRoot.TryGetProperty("links", out JsonElement links) ||
            !links.TryGetProperty("redirect", out JsonElement redirectElement) ||
            redirectElement.ValueKind != JsonValueKind.String ||
            !Uri.TryCreate(redirectElement.GetString(), UriKind.Absolute, out Uri? downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps ||
            !IsTrustedDownloadHost(downloadUri.Host))
        {
            throw new InvalidDataException("Keygen did not provide a trusted HTTPS download URL.");
        }

        string updateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SafeSweep",
            "Updates");
        Directory.CreateDirectory(updateDirectory);
        // When the UpdateInfo comes from SelectLatestUpdate, this name has matched a fixed pattern
        // of letters, digits, dots and hyphens, so it holds no directory separators and stays
        // inside updateDirectory.
        string targetPath = Path.Combine(updateDirectory, update.PackageFileName);
        // Bytes go to a sibling ".download" file first, so targetPath only appears once the hash
        // has matched and File.Move has run in VerifyAndFinalizeDownloadAsync.
        string temporaryPath = targetPath + ".download";
        // From here on, any exception, cancellation included, deletes the partial file before it
        // is rethrown.
        try
        {
            using HttpResponseMessage response = await GetTrustedDownloadResponseAsync(
                downloadUri,
                cancellationToken);
            response.EnsureSuccessStatusCode();
            long? contentLength = response.Content.Headers.ContentLength;
            // The advertised length passes when it is absent or within 1 GiB and, if the metadata
            // gives a size, when it equals that size. Example: metadata of 768 bytes with a
            // Content-Length of 1024 fails. A missing Content-Length passes here and is bounded by
            // the read loop instead.
            bool lengthMatchesSignedMetadata =
                contentLength is null or <= MaximumInstallerBytes &&
                (update.SizeBytes <= 0 || contentLength is null || contentLength.Value == update.SizeBytes);
            if (!lengthMatchesSignedMetadata)
            {
                throw new InvalidDataException("The update installer size does not match signed release metadata.");
            }
            await using (Stream networkStream = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (FileStream output = new(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 80, useAsync: true))
            {
                // An 80 KB buffer, the same size as the FileStream buffer.
                byte[] buffer = new byte[1024 * 80];
                long received = 0;
                while (true)
                {
                    int read = await networkStream.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }

                    received += read;
                    // The size is checked before each write, so a body that overruns the signed
                    // size or the 1 GiB cap throws before the excess chunk reaches disk. A body
                    // that is too short is caught by the hash check.
                    if (received > MaximumInstallerBytes || update.SizeBytes > 0 && received > update.SizeBytes)
                    {
                        throw new InvalidDataException("The downloaded update is larger than signed release metadata.");
                    }

                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // The progress total uses Content-Length first, then the metadata size, and is
                    // null when neither is known.
                    progress?.Report(new UpdateDownloadProgress(received, contentLength ?? (update.SizeBytes > 0 ? update.SizeBytes : null)));
                }
            }

            // Both streams have been disposed by now, so the file can be opened again for hashing
            // and then moved.
            await VerifyAndFinalizeDownloadAsync(
                temporaryPath,
                targetPath,
                update.Sha256,
                cancellationToken);
            _log.Success($"Update {update.VersionText} downloaded and SHA-256 verified.");
            return targetPath;
        }
        catch
        {
            // Errors during cleanup are swallowed so that the original exception is the one
            // rethrown.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }

            throw;
        }
    }

    /// <summary>
    /// Runs VerifyAndFinalizeDownloadAsync on 4096 random bytes in a fresh temp folder. It returns
    /// true only if the temp file is gone, the target holds the same bytes, and the target can be
    /// opened with FileShare.None, which would fail if the hashing stream still held the file. Any
    /// exception counts as failure, and the folder is deleted afterwards either way.
    /// </summary>
    private static bool RunDownloadFinalizationSelfTest()
    {
        string testDirectory = Path.Combine(
            Path.GetTempPath(),
            "SafeSweep-Download-Finalize-" + Guid.NewGuid().ToString("N"));
        string temporaryPath = Path.Combine(testDirectory, "update.zip.download");
        string targetPath = Path.Combine(testDirectory, "update.zip");
        try
        {
            Directory.CreateDirectory(testDirectory);
            byte[] payload = RandomNumberGenerator.GetBytes(4096);
            File.WriteAllBytes(temporaryPath, payload);
            string expectedSha256 = Convert.ToHexString(SHA256.HashData(payload));
            VerifyAndFinalizeDownloadAsync(
                temporaryPath,
                targetPath,
                expectedSha256,
                CancellationToken.None).GetAwaiter().GetResult();

            if (File.Exists(temporaryPath) ||
                !File.Exists(targetPath) ||
                !File.ReadAllBytes(targetPath).SequenceEqual(payload))
            {
                return false;
            }

            using (FileStream writable = new(targetPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return writable.Length == payload.Length;
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            try
            {
                if (Directory.Exists(testDirectory))
                {
                    Directory.Delete(testDirectory, recursive: true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Hashes the temporary file, compares the result with the expected digest, and only then
    /// renames it over targetPath, replacing any earlier package of the same name. On a mismatch it
    /// throws and leaves the temporary file for the caller to delete.
    /// </summary>
    private static async Task VerifyAndFinalizeDownloadAsync(
        string temporaryPath,
        string targetPath,
        string expectedSha256,
        CancellationToken cancellationToken)
    {
        string actualHash;
        await using (FileStream hashInput = new(
            temporaryPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 80,
            useAsync: true))
        {
            // Convert.ToHexString gives uppercase hex, the same form SelectLatestUpdate produces
            // with ToUpperInvariant.
            actualHash = Convert.ToHexString(await SHA256.HashDataAsync(hashInput, cancellationToken).ConfigureAwait(false));
        }

        // Both sides are decoded back to bytes, so hex case does not matter. FixedTimeEquals
        // returns false when the two lengths differ.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actualHash), Convert.FromHexString(expectedSha256)))
        {
            throw new CryptographicException("The downloaded installer failed its signed SHA-256 check.");
        }

        // The move happens only after a match, so a file with a bad hash never takes the target
        // name.
        File.Move(temporaryPath, targetPath, overwrite: true);
    }

    /// <summary>
    /// Follows redirects by hand, and every hop, the first included, must be HTTPS on an accepted
    /// host before it is requested. redirectCount runs from 0 to 5, which allows at most six
    /// requests, so a chain of five redirects succeeds and a sixth throws. The returned response is
    /// not disposed here; the caller owns it.
    /// </summary>
    private static async Task<HttpResponseMessage> GetTrustedDownloadResponseAsync(Uri initialUri, CancellationToken cancellationToken)
    {
        Uri currentUri = initialUri;
        for (int redirectCount = 0; redirectCount <= 5; redirectCount++)
        {
            if (currentUri.Scheme != Uri.UriSchemeHttps || !IsTrustedDownloadHost(currentUri.Host))
            {
                throw new InvalidDataException("The update download redirected to an untrusted host.");
            }

            using HttpRequestMessage request = new(HttpMethod.Get, currentUri);
            HttpResponseMessage response = await DownloadHttp.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            int status = (int)response.StatusCode;
            // Any status outside 3xx, errors included, is returned, and the caller's
            // EnsureSuccessStatusCode decides about it.
            if (status is < 300 or >= 400)
            {
                return response;
            }

            Uri? redirectTarget = response.Headers.Location;
            // Each redirect response is disposed as soon as its Location is read, so only the
            // final response stays open.
            response.Dispose();
            if (redirectTarget is null)
            {
                throw new InvalidDataException("The update download returned an invalid redirect.");
            }

            // A relative Location is resolved against the hop that returned it, and the next pass
            // checks the resulting scheme and host.
            currentUri = redirectTarget.IsAbsoluteUri ? redirectTarget : new Uri(currentUri, redirectTarget);
        }

        throw new InvalidDataException("The update download exceeded the redirect limit.");
    }

    /// <summary>
    /// These two members only pass calls through, so callers reach the in-place updater through
    /// this service.
    /// </summary>
    internal Task<PreparedInPlaceUpdate> PrepareInPlaceAsync(UpdateInfo update, string packagePath, CancellationToken cancellationToken) =>
        _inPlaceUpdateService.PrepareAsync(update, packagePath, cancellationToken);

    internal void LaunchInPlace(PreparedInPlaceUpdate prepared, int processId) =>
        _inPlaceUpdateService.Launch(prepared, processId);

    /// <summary>
    /// Every API request carries the JSON:API media type and asks the server to sign its response
    /// with rsa-sha256. TryVerifySignedResponse then checks that signature.
    /// </summary>
    private HttpRequestMessage CreateSignedRequest(Uri uri)
    {
        HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/vnd.api+json"));
        request.Headers.TryAddWithoutValidation("Keygen-Accept-Signature", "algorithm=\"rsa-sha256\"");
        // NormalizeVersion makes Build at least 0, so ToString(3) always has three fields to
        // print, for example "1.2.3".
        request.Headers.UserAgent.ParseAdd("SafeSweep/" + CurrentVersion.ToString(3));
        return request;
    }

    /// <summary>
    /// Returns false with a message when Date, Digest or Keygen-Signature is absent. Otherwise it
    /// hands the method, the request URI, the body and these headers, with the configured account
    /// and public key, to KeygenResponseVerifier.
    /// </summary>
    private bool TryVerifySignedResponse(
        HttpRequestMessage request,
        HttpResponseMessage response,
        byte[] body,
        out string error)
    {
        if (!TryGetHeader(response, "Date", out string dateHeader) ||
            !TryGetHeader(response, "Digest", out string digestHeader) ||
            !TryGetHeader(response, "Keygen-Signature", out string signatureHeader))
        {
            error = "Required signature headers are missing.";
            return false;
        }

        return KeygenResponseVerifier.TryVerify(
            request.Method.Method,
            request.RequestUri!,
            body,
            dateHeader,
            digestHeader,
            signatureHeader,
            _configuration.AccountId,
            _configuration.RsaPublicKeyDerBase64,
            TimeSpan.Zero,
            null,
            requireFreshDate: false,
            out error);
    }

    /// <summary>
    /// Scans the release list and keeps the highest version above currentVersion that passes every
    /// check. Entries that fail a check are skipped, not reported; only a missing or non-array data
    /// property throws.
    /// </summary>
    private static UpdateInfo? SelectLatestUpdate(
        ReadOnlySpan<byte> body,
        Version currentVersion,
        LicenseService.KeygenConfiguration configuration)
    {
        using JsonDocument document = JsonDocument.Parse(body.ToArray());
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException("Keygen returned an invalid releases list.");
        }

        UpdateInfo? selected = null;
        foreach (JsonElement item in data.EnumerateArray())
        {
            // Release IDs must parse as a GUID before they are placed in the artifact path.
            if (!item.TryGetProperty("id", out JsonElement idElement) ||
                idElement.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(idElement.GetString(), out _) ||
                !item.TryGetProperty("attributes", out JsonElement attributes))
            {
                continue;
            }

            // Only published releases on the stable channel count, compared without regard to
            // case. A missing field reads as empty and fails.
            if (!ReadString(attributes, "status").Equals("PUBLISHED", StringComparison.OrdinalIgnoreCase) ||
                !ReadString(attributes, "channel").Equals("stable", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string versionText = ReadString(attributes, "version");
            // TryParseStableVersion rejects versions with a "-" or "+" suffix, so pre-releases
            // never qualify.
            if (!TryParseStableVersion(versionText, out Version version) || version <= currentVersion)
            {
                continue;
            }

            // With "<=", the first of two entries that share a version is kept.
            if (selected is not null && version <= selected.Version)
            {
                continue;
            }

            if (!attributes.TryGetProperty("metadata", out JsonElement metadata) || metadata.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            string updateFileName = ReadString(metadata, "updateFile");
            // Hashes are upper-cased so that lowercase hex in the metadata still matches
            // Sha256Pattern.
            string updateSha256 = ReadString(metadata, "updateSha256").ToUpperInvariant();
            long updateSize = ReadInt64(metadata, "updateSizeBytes");
            // The zip package is used when its name, hash and size are all valid; otherwise the
            // entry falls back to the installer fields. Example from the JSON self-test: a zip
            // name, 64 hex digits and 768 bytes make it installerless, so the 1024-byte exe is
            // ignored.
            bool installerless =
                SafeUpdateFileNamePattern().IsMatch(updateFileName) &&
                Sha256Pattern().IsMatch(updateSha256) &&
                updateSize is > 0 and <= MaximumInstallerBytes;

            string fileName = installerless ? updateFileName : ReadString(metadata, "installerFile");
            string sha256 = installerless ? updateSha256 : ReadString(metadata, "sha256").ToUpperInvariant();
            long sizeBytes = installerless ? updateSize : ReadInt64(metadata, "sizeBytes");
            UpdatePackageKind packageKind = installerless ? UpdatePackageKind.InPlaceZip : UpdatePackageKind.LegacyInstaller;
            // In the zip case these checks repeat ones already passed. They matter for the
            // installer fallback, whose name, hash and size are checked only here.
            bool fileNameMatches = installerless
                ? SafeUpdateFileNamePattern().IsMatch(fileName)
                : SafeInstallerFileNamePattern().IsMatch(fileName);
            if (!fileNameMatches ||
                !Sha256Pattern().IsMatch(sha256) ||
                sizeBytes <= 0 || sizeBytes > MaximumInstallerBytes)
            {
                continue;
            }

            // Cannot be null, because ValueKind was confirmed as String above.
            string releaseId = idElement.GetString()!;
            // Each path segment is escaped on its own, which gives the artifact endpoint that
            // DownloadAsync later requests.
            Uri downloadUri = new(
                KeygenApiBase,
                $"v1/accounts/{Uri.EscapeDataString(configuration.AccountId)}/releases/{Uri.EscapeDataString(releaseId)}" +
                $"/artifacts/{Uri.EscapeDataString(fileName)}?product={Uri.EscapeDataString(configuration.ProductId)}");

            // A blank name falls back to the product prefix plus the version text. The description
            // is filtered before it is stored.
            selected = new UpdateInfo(
                releaseId,
                version,
                versionText,
                string.IsNullOrWhiteSpace(ReadString(attributes, "name")) ? "SafeSweep " + versionText : ReadString(attributes, "name"),
                SanitizePublicReleaseNotes(ReadString(attributes, "description")),
                fileName,
                sha256,
                sizeBytes,
                downloadUri,
                packageKind);
        }

        return selected;
    }

    /// <summary>
    /// Builds a one-release JSON list in memory and checks the results of selection, note filtering
    /// and host matching, then runs the finalization self-test. The RSA key only fills the
    /// configuration; nothing is signed or verified here.
    /// </summary>
    public static bool RunJsonCodecSelfTest()
    {
        string accountId = Guid.NewGuid().ToString();
        string productId = Guid.NewGuid().ToString();
        string releaseId = Guid.NewGuid().ToString();
        string policyId = Guid.NewGuid().ToString();
        using RSA rsa = RSA.Create(2048);
        LicenseService.KeygenConfiguration configuration = new(
            accountId,
            productId,
            policyId,
            Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()),
            "test",
            "test",
            "test",
            "test");

        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("data");
            writer.WriteStartArray();
            writer.WriteStartObject();
            writer.WriteString("id", releaseId);
            writer.WritePropertyName("attributes");
            writer.WriteStartObject();
            writer.WriteString("name", "SafeSweep 9.8.7");
            writer.WriteString("description", "Improved cleanup reliability.\n[Admin] Fixed the Admin Console subscription table.\nUpdated translations.");
            writer.WriteString("status", "PUBLISHED");
            writer.WriteString("channel", "stable");
            writer.WriteString("version", "9.8.7");
            writer.WritePropertyName("metadata");
            writer.WriteStartObject();
            writer.WriteString("installerFile", "SafeSweep-Setup-9.8.7.exe");
            writer.WriteString("sha256", new string('A', 64));
            writer.WriteNumber("sizeBytes", 1024);
            writer.WriteString("updateFile", "SafeSweep-Update-9.8.7.zip");
            writer.WriteString("updateSha256", new string('B', 64));
            writer.WriteNumber("updateSizeBytes", 768);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        UpdateInfo? update = SelectLatestUpdate(stream.ToArray(), new Version(1, 0, 0, 0), configuration);
        return update is not null &&
            update.Version == new Version(9, 8, 7, 0) &&
            update.ReleaseId == releaseId &&
            update.IsInstallerless &&
            update.PackageFileName == "SafeSweep-Update-9.8.7.zip" &&
            update.Sha256 == new string('B', 64) &&
            update.Notes.Contains("Improved cleanup reliability.", StringComparison.Ordinal) &&
            update.Notes.Contains("Updated translations.", StringComparison.Ordinal) &&
            !update.Notes.Contains("Admin Console", StringComparison.OrdinalIgnoreCase) &&
            update.DownloadRequestUri.Host == "api.keygen.sh" &&
            IsTrustedDownloadHost("keygen-dist.0123456789abcdef.r2.cloudflarestorage.com") &&
            !IsTrustedDownloadHost("keygen-dist.0123456789abcdef.r2.cloudflarestorage.com.evil.example") &&
            RunDownloadFinalizationSelfTest();
    }

    /// <summary>
    /// Drops lines that match InternalReleaseNotePattern, trims trailing spaces, and joins the rest
    /// with the platform newline. Example: the self-test's three-line description loses its
    /// "[Admin] ..." line and keeps the other two. Null or whitespace input gives an empty string.
    /// </summary>
    internal static string SanitizePublicReleaseNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return string.Empty;
        }

        // "\r\n" is replaced first and then any lone "\r", so every line ending becomes a single
        // "\n" before the split.
        string normalized = notes.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        string[] lines = normalized
            .Split('\n')
            .Where(line => !InternalReleaseNotePattern().IsMatch(line))
            .Select(line => line.TrimEnd())
            .ToArray();
        return string.Join(Environment.NewLine, lines).Trim();
    }

    /// <summary>
    /// The pattern is case-insensitive and in x mode, so literal spaces in it are ignored and \s+
    /// matches the gaps between words. It matches [admin] or [internal] tags and phrases such as
    /// "admin console", "keygen admin", "management token" or "generated premium keys".
    /// </summary>
    [GeneratedRegex("(?ix)(\\[(?:admin|internal)\\]|\\badmin(?:istrator)?\\s+(?:console|key|license|menu|page|subscriptions?)\\b|\\bkeygen\\s+admin\\b|\\bmanagement\\s+token\\b|\\bgenerat(?:e|ed|ing)\\s+(?:new\\s+)?(?:premium\\s+|admin\\s+)?keys?\\b)", RegexOptions.CultureInvariant)]
    private static partial Regex InternalReleaseNotePattern();

    /// <summary>
    /// A missing or non-string property reads as empty, so callers can compare and pattern-match
    /// without null checks.
    /// </summary>
    private static string ReadString(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// A missing or non-integer value reads as 0, which every size check treats as invalid.
    /// </summary>
    private static long ReadInt64(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out JsonElement element) && element.TryGetInt64(out long value) ? value : 0;

    private static bool TryParseStableVersion(string value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value) || value.Contains('-') || value.Contains('+') ||
            !Version.TryParse(value, out Version? parsed) || parsed.Major < 0 || parsed.Minor < 0)
        {
            return false;
        }

        version = NormalizeVersion(parsed);
        return true;
    }

    /// <summary>
    /// Missing parts count as 0, so "1.2.3" compares equal to the assembly version 1.2.3.0.
    /// </summary>
    internal static Version NormalizeVersion(Version version) => new(
        version.Major,
        Math.Max(0, version.Minor),
        Math.Max(0, version.Build),
        Math.Max(0, version.Revision));

    /// <summary>
    /// The version part allows only digits and dots, so no path characters can pass.
    /// </summary>
    [GeneratedRegex("^SafeSweep-Setup-[0-9]+\\.[0-9]+\\.[0-9]+\\.exe$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeInstallerFileNamePattern();

    [GeneratedRegex("^SafeSweep-Update-[0-9]+\\.[0-9]+\\.[0-9]+\\.zip$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeUpdateFileNamePattern();

    /// <summary>
    /// Matches uppercase only, which is why callers upper-case hashes before matching.
    /// </summary>
    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();

    /// <summary>
    /// Accepts the bare keygen.sh and amazonaws.com domains or any of their subdomains, and only
    /// subdomains of the r2 storage domain. Because the suffixes start with a dot, a host such as
    /// "xkeygen.sh" is rejected.
    /// </summary>
    private static bool IsTrustedDownloadHost(string host) =>
        host.Equals("keygen.sh", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".keygen.sh", StringComparison.OrdinalIgnoreCase) ||
        host.Equals("amazonaws.com", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".amazonaws.com", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the response headers and then the content headers, because HttpResponseMessage splits
    /// headers between these two collections.
    /// </summary>
    private static bool TryGetHeader(HttpResponseMessage response, string name, out string value)
    {
        if ((response.Headers.TryGetValues(name, out IEnumerable<string>? values) ||
             response.Content.Headers.TryGetValues(name, out values)) &&
            values is not null)
        {
            // A header with several values is joined with commas into one string.
            value = string.Join(",", values);
            return true;
        }

        value = string.Empty;
        return false;
    }
}
