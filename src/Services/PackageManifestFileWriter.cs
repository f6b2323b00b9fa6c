/*
 * Writes a package manifest and its companion files to disk and signs them with an RSA private
 * key. WriteAsync saves the given manifest text first and returns at once if that fails, so
 * nothing else is written. Otherwise it writes the manifest signature when both the manifest's
 * signature entry and the signing options exist. It then writes the optional latest-metadata JSON
 * and the optional checksums file with its own signature. Later I/O, access and signing failures
 * are logged and collected in the returned list instead of thrown, and each signing step loads a
 * fresh PackageSigningMaterial that it disposes when done.
 */
using WelsaTo.Cli.Models;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelsaTo.Cli.Services;

public class PackageManifestFileWriter
{
    private readonly ILogger<PackageManifestFileWriter> _logger;

    public PackageManifestFileWriter(ILogger<PackageManifestFileWriter> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns error messages instead of throwing for I/O, access and signing failures, so an empty
    /// list means every write the options asked for succeeded. manifestContent is the exact text
    /// that is both saved and signed, while manifest supplies the signature file name and the
    /// artifact data.
    /// </summary>
    public async Task<IReadOnlyList<string>> WriteAsync(
        string manifestContent,
        CliPackageManifest manifest,
        ResolvedPackageManifestOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifestContent);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(options);

        var errors = new List<string>();

        try
        {
            // A failed manifest write ends the call here, so no signature, latest or checksums
            // file is produced for a manifest that is not on disk.
            await PersistFileAsync(manifestContent, options.OutputFile, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var message = $"Failed to write manifest file '{options.OutputFile}': {ex.Message}";
            _logger.LogError(ex, "{Message}", message);
            errors.Add(message);
            return errors;
        }

        // Both values must be set. With Signing but no signature entry, the manifest stays
        // unsigned, while the checksums file below is still signed.
        if (manifest.ManifestSignature is not null && options.Signing is not null)
        {
            try
            {
                await PersistManifestSignatureAsync(manifestContent, manifest.ManifestSignature, options.Signing, ct).ConfigureAwait(false);
            }
            catch (PackageCliException ex)
            {
                _logger.LogError(ex, "{Message}", ex.Message);
                errors.Add(ex.Message);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                var message = $"Failed to write manifest signature '{manifest.ManifestSignature.FileName}': {ex.Message}";
                _logger.LogError(ex, "{Message}", message);
                errors.Add(message);
            }
        }

        // Both steps run even after a manifest signature failure, and each one appends its own
        // errors to the shared list.
        await WriteLatestMetadataAsync(manifest, options, errors, ct).ConfigureAwait(false);
        await WriteChecksumsAsync(manifest, options, errors, ct).ConfigureAwait(false);
        return errors;
    }

    /// <summary>
    /// Writes a smaller JSON summary of the manifest only when LatestOutputFile is set. Artifacts
    /// are copied field by field. MinSupportedVersion falls back to Version, so a manifest with
    /// Version set and MinSupportedVersion null reports the same value for both.
    /// </summary>
    private async Task WriteLatestMetadataAsync(
        CliPackageManifest manifest,
        ResolvedPackageManifestOptions options,
        List<string> errors,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.LatestOutputFile))
        {
            return;
        }

        // Serialization runs outside the try, so only file-writing errors are turned into
        // messages. The output uses indented, camelCase property names.
        var latestContent = JsonSerializer.Serialize(
            new CliPackageLatest
            {
                Version = manifest.Version,
                MinSupportedVersion = manifest.MinSupportedVersion ?? manifest.Version,
                Channel = manifest.Channel,
                GeneratedAt = manifest.GeneratedAt,
                Artifacts = manifest.Artifacts
                    .Select(artifact => new CliPackageLatestArtifact
                    {
                        Runtime = artifact.Runtime,
                        Kind = artifact.Kind,
                        FileName = artifact.FileName,
                        Sha256 = artifact.Sha256,
                        SizeBytes = artifact.SizeBytes
                    })
                    .ToList()
            },
            new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

        try
        {
            await PersistFileAsync(latestContent, options.LatestOutputFile, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var message = $"Failed to write latest metadata file '{options.LatestOutputFile}': {ex.Message}";
            _logger.LogError(ex, "{Message}", message);
            errors.Add(message);
        }
    }

    /// <summary>
    /// The checksums text is built once, and the same string is both written and signed, so the
    /// .sig matches the file's bytes. The file is written as UTF-8 without a byte order mark, which
    /// is exactly what Encoding.UTF8.GetBytes produces from the text.
    /// </summary>
    private async Task WriteChecksumsAsync(
        CliPackageManifest manifest,
        ResolvedPackageManifestOptions options,
        List<string> errors,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(options.ChecksumsOutputFile))
        {
            return;
        }

        var checksumsContent = BuildChecksumsContent(manifest);

        try
        {
            await PersistFileAsync(checksumsContent, options.ChecksumsOutputFile, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            var message = $"Failed to write checksums file '{options.ChecksumsOutputFile}': {ex.Message}";
            _logger.LogError(ex, "{Message}", message);
            errors.Add(message);
            // Returning here skips the signature, so no .sig is written for a checksums file that
            // failed to save.
            return;
        }

        // Without signing options the checksums file is left unsigned.
        if (options.Signing is null)
        {
            return;
        }

        try
        {
            await PersistChecksumsSignatureAsync(checksumsContent, options.ChecksumsOutputFile, options.Signing, ct).ConfigureAwait(false);
        }
        catch (PackageCliException ex)
        {
            _logger.LogError(ex, "{Message}", ex.Message);
            errors.Add(ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rebuilds the same path that PersistChecksumsSignatureAsync uses, because the
            // exception does not carry it.
            var checksumsSignatureFile = options.ChecksumsOutputFile + ".sig";
            var message = $"Failed to write checksums signature '{checksumsSignatureFile}': {ex.Message}";
            _logger.LogError(ex, "{Message}", message);
            errors.Add(message);
        }
    }

    /// <summary>
    /// Creates the parent directory when the path has one. For a bare name such as manifest.json,
    /// GetDirectoryName returns an empty string, so nothing is created and the file is written
    /// relative to the current directory. An existing file is overwritten.
    /// </summary>
    private static async Task PersistFileAsync(string content, string outputFile, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(outputFile);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(outputFile, content, new UTF8Encoding(false), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Emits one line per artifact in manifest order: the hex hash, two spaces, then the file name,
    /// e.g. "&lt;sha256&gt;  app.zip". Lines are joined with Environment.NewLine and one more is
    /// appended, so the text always ends with a newline. With no artifacts the text is just that
    /// newline.
    /// </summary>
    private static string BuildChecksumsContent(CliPackageManifest manifest)
    {
        var lines = manifest.Artifacts
            .Select(artifact => $"{artifact.Sha256}  {artifact.FileName}");

        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// The signature goes beside the checksums file with .sig appended, e.g. out/checksums.txt
    /// gives out/checksums.txt.sig, and the file holds one base64 line.
    /// </summary>
    private static async Task PersistChecksumsSignatureAsync(
        string checksumsContent,
        string checksumsFile,
        PackageManifestSigningOptions signingOptions,
        CancellationToken ct)
    {
        // The key is loaded from disk on each call and disposed when the method exits.
        using var signingMaterial = PackageSigningMaterial.FromOptions(signingOptions);
        var signature = signingMaterial.CreateSignatureBase64(Encoding.UTF8.GetBytes(checksumsContent));
        var signatureFile = checksumsFile + ".sig";

        var directory = Path.GetDirectoryName(signatureFile);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(signatureFile, signature + Environment.NewLine, new UTF8Encoding(false), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the checksums signature, this file goes to SignatureOutputDirectory under the name
    /// from the manifest's signature entry, not next to the manifest file.
    /// </summary>
    private static async Task PersistManifestSignatureAsync(
        string manifestContent,
        CliPackageSignature manifestSignature,
        PackageManifestSigningOptions signingOptions,
        CancellationToken ct)
    {
        using var signingMaterial = PackageSigningMaterial.FromOptions(signingOptions);
        var signature = signingMaterial.CreateSignatureBase64(Encoding.UTF8.GetBytes(manifestContent));
        var signatureFile = Path.Combine(signingOptions.SignatureOutputDirectory, manifestSignature.FileName);
        Directory.CreateDirectory(signingOptions.SignatureOutputDirectory);
        await File.WriteAllTextAsync(signatureFile, signature + Environment.NewLine, new UTF8Encoding(false), ct).ConfigureAwait(false);
    }
}

/// <summary>
/// Owns an RSA private key and an optional X.509 certificate loaded from PEM files, signs data with
/// the key, and releases both on Dispose.
/// </summary>
internal sealed class PackageSigningMaterial : IDisposable
{
    /// <summary>
    /// Names the scheme that both CreateSignatureBase64 overloads apply: a SHA-256 hash with PKCS#1
    /// v1.5 padding.
    /// </summary>
    public static string Algorithm => "RSA-SHA256";

    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2? _certificate;
    private readonly RSA _privateKey;

    private PackageSigningMaterial(
        RSA privateKey,
        System.Security.Cryptography.X509Certificates.X509Certificate2? certificate)
    {
        _privateKey = privateKey;
        _certificate = certificate;

        // With no certificate, the four certificate properties keep their default values.
        if (certificate is null)
        {
            return;
        }

        CertificatePem = certificate.ExportCertificatePem();
        CertificateThumbprint = certificate.Thumbprint;
        CertificateSubject = certificate.Subject;
        // Lowercase hex of the SHA-256 hash of the certificate's encoded form, 64 characters for
        // its 32 bytes. Thumbprint above is the library's SHA-1 hex form.
        CertificateSha256 = Convert.ToHexString(certificate.GetCertHash(HashAlgorithmName.SHA256)).ToLowerInvariant();
    }

    public string CertificateSubject { get; }

    public string CertificateThumbprint { get; }

    public string? CertificatePem { get; }

    public string CertificateSha256 { get; }

    public void Dispose()
    {
        _privateKey.Dispose();
        _certificate?.Dispose();
    }

    /// <summary>
    /// Hashes the stream from its current position to the end.
    /// </summary>
    public string CreateSignatureBase64(Stream data)
    {
        ArgumentNullException.ThrowIfNull(data);
        return Convert.ToBase64String(_privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public string CreateSignatureBase64(ReadOnlySpan<byte> data)
        => Convert.ToBase64String(_privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

    /// <summary>
    /// Loads the key first, then the certificate if CertificatePath is non-blank. I/O and access
    /// errors become PackageCliFileException, and cryptographic and format errors become
    /// PackageCliValidationException. On each failure the RSA instance created so far is disposed
    /// before throwing, so the caller owns the key only through the returned object.
    /// </summary>
    public static PackageSigningMaterial FromOptions(PackageManifestSigningOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        RSA? privateKey = null;

        try
        {
            var pemText = File.ReadAllText(options.PrivateKeyPath);
            privateKey = RSA.Create();
            ImportPrivateKeyPem(privateKey, pemText);
        }
        catch (IOException ex)
        {
            // privateKey is still null when reading the file threw before RSA.Create ran, hence
            // the null-conditional call.
            privateKey?.Dispose();
            throw new PackageCliFileException($"Failed to read signing key from '{options.PrivateKeyPath}'.", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            privateKey?.Dispose();
            throw new PackageCliFileException($"Failed to access signing key '{options.PrivateKeyPath}': {ex.Message}", ex);
        }
        catch (CryptographicException ex)
        {
            privateKey?.Dispose();
            throw new PackageCliValidationException($"Signing key is invalid: {ex.Message}", ex);
        }
        catch (FormatException ex)
        {
            privateKey?.Dispose();
            throw new PackageCliValidationException($"Signing key is invalid: {ex.Message}", ex);
        }
        catch (PackageCliValidationException)
        {
            privateKey?.Dispose();
            throw;
        }

        System.Security.Cryptography.X509Certificates.X509Certificate2? certificate = null;
        if (!string.IsNullOrWhiteSpace(options.CertificatePath))
        {
            try
            {
                certificate = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(
                    File.ReadAllText(options.CertificatePath));
            }
            catch (IOException ex)
            {
                // The key has been imported by this point, so it is disposed directly before
                // throwing.
                privateKey.Dispose();
                throw new PackageCliFileException($"Failed to read signing certificate from '{options.CertificatePath}'.", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                privateKey.Dispose();
                throw new PackageCliFileException($"Failed to access signing certificate '{options.CertificatePath}': {ex.Message}", ex);
            }
            catch (CryptographicException ex)
            {
                privateKey.Dispose();
                throw new PackageCliValidationException($"Signing certificate is invalid: {ex.Message}", ex);
            }
            catch (FormatException ex)
            {
                privateKey.Dispose();
                throw new PackageCliValidationException($"Signing certificate is invalid: {ex.Message}", ex);
            }
        }

        return new PackageSigningMaterial(privateKey, certificate);
    }

    /// <summary>
    /// Uses the first PEM block found and picks the format from its label. PRIVATE KEY is read as
    /// PKCS#8 and RSA PRIVATE KEY as PKCS#1. Any other label, including an encrypted PKCS#8 block,
    /// is rejected.
    /// </summary>
    private static void ImportPrivateKeyPem(RSA rsa, string pemText)
    {
        var pemSpan = pemText.AsSpan();
        if (!PemEncoding.TryFind(pemSpan, out var fields))
        {
            throw new PackageCliValidationException("Signing key is invalid: PEM contents could not be parsed.");
        }

        var label = pemSpan[fields.Label].ToString();
        var base64 = pemSpan[fields.Base64Data].ToString();
        // A FormatException from decoding is turned into a validation error by FromOptions.
        var keyBytes = Convert.FromBase64String(base64);
        try
        {
            if (string.Equals(label, "PRIVATE KEY", StringComparison.Ordinal))
            {
                rsa.ImportPkcs8PrivateKey(keyBytes, out _);
                return;
            }

            if (string.Equals(label, "RSA PRIVATE KEY", StringComparison.Ordinal))
            {
                rsa.ImportRSAPrivateKey(keyBytes, out _);
                return;
            }

            throw new PackageCliValidationException(
                $"Signing key uses unsupported PEM label '{label}'. Provide a PKCS#8 or PKCS#1 RSA private key.");
        }
        finally
        {
            // Runs whether the import succeeds or throws, so the decoded key bytes are wiped from
            // this array in every case.
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }
}
