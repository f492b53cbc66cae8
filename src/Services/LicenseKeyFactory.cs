/*
 * Issues and checks signed license keys of the form ALO1.payload.signature, where payload is
 * base64url JSON of a LicensePayload and signature is an RSA SHA-256 PKCS#1 signature over the
 * payload text. A license server signs with a private key loaded from, or generated into, the
 * configured file and also verifies with it. Other installations verify with the configured public
 * key. Validate checks format, signature, expiry and domain in that order and reports the first
 * failure as a message.
 */
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WebApplication6.Shop.Infrastructure;
using WebApplication6.Shop.Options;

namespace WebApplication6.Shop.Services;

public class LicenseKeyFactory
{
    private const string Prefix = "ALO1";
    private readonly LicenseOptions _options;
    private readonly IWebHostEnvironment _env;
    private readonly ILogger<LicenseKeyFactory> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Created on first use by GetSigningKey or GetVerificationKey and then reused; both paths lock
    /// _sync.
    /// </summary>
    private RSA? _signingKey;
    private RSA? _verifyKey;

    public LicenseKeyFactory(IOptions<LicenseOptions> options, IWebHostEnvironment env, ILogger<LicenseKeyFactory> logger)
    {
        _options = options.Value;
        _env = env;
        _logger = logger;
    }

    public bool CanIssue => _options.IsLicenseServer;

    /// <summary>
    /// On a license server this exports the signing key's public half as SubjectPublicKeyInfo,
    /// which also creates the key file if it is absent.
    /// </summary>
    public string PublicKeyBase64 => _options.IsLicenseServer
        ? Convert.ToBase64String(GetSigningKey().ExportSubjectPublicKeyInfo())
        : _options.PublicKey;

    public string Issue(string domain, int days, string? owner, string? plan, string? id = null)
    {
        var now = DateTimeOffset.UtcNow;
        var payload = new LicensePayload
        {
            Id = id ?? Guid.NewGuid().ToString("N")[..12],
            Domain = NormalizeDomain(domain),
            Owner = owner,
            Plan = plan,
            Days = days,
            IssuedAt = now.ToUnixTimeSeconds(),
            ExpiresAt = now.AddDays(days).ToUnixTimeSeconds(),
        };

        // The signature covers the UTF-8 bytes of the base64url text, not the raw JSON, so
        // Validate verifies parts[1] exactly as it appears in the key.
        var encoded = Base64Url(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));
        var signature = Base64Url(GetSigningKey().SignData(Encoding.UTF8.GetBytes(encoded), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        return $"{Prefix}.{encoded}.{signature}";
    }

    public (bool Valid, LicensePayload? Payload, string? Error) Validate(string key, string? expectedDomain)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return (false, null, "کلید لایسنس ثبت نشده است.");
        }

        // The trimmed key must split into exactly three dot-separated parts with the expected
        // prefix; any extra dot fails here.
        var parts = key.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            return (false, null, "قالب کلید لایسنس معتبر نیست.");
        }

        RSA verifier;
        try
        {
            verifier = GetVerificationKey();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License public key is unusable");
            return (false, null, "کلید عمومی لایسنس تنظیم نشده یا نامعتبر است.");
        }

        LicensePayload? payload;
        try
        {
            var signed = verifier.VerifyData(Encoding.UTF8.GetBytes(parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!signed)
            {
                return (false, null, "امضای کلید لایسنس معتبر نیست.");
            }

            payload = JsonSerializer.Deserialize<LicensePayload>(FromBase64Url(parts[1]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or CryptographicException)
        {
            return (false, null, "کلید لایسنس خراب است.");
        }

        if (payload == null)
        {
            return (false, null, "محتوای کلید لایسنس خوانده نشد.");
        }

        // An expired key still returns its payload alongside the error.
        if (payload.ExpiresUtc < DateTime.UtcNow)
        {
            return (false, payload, "اعتبار لایسنس در " + payload.ExpiresUtc.ToLocalTime().ToJalaliDate() + " تمام شده است.");
        }

        // An empty value on either side skips the domain check. Subdomains of the licensed domain
        // pass: licensed "example.com" accepts expected "shop.example.com" but not
        // "myexample.com".
        var licensed = NormalizeDomain(payload.Domain);
        var expected = NormalizeDomain(expectedDomain);
        if (!string.IsNullOrEmpty(licensed) && !string.IsNullOrEmpty(expected)
            && licensed != expected
            && !expected.EndsWith("." + licensed, StringComparison.OrdinalIgnoreCase))
        {
            return (false, payload, "این لایسنس برای دامنهٔ «" + licensed + "» صادر شده است.");
        }

        return (true, payload, null);
    }

    public static string NormalizeDomain(string? domain)
    {
        domain = domain?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(domain))
        {
            return string.Empty;
        }

        if (domain.Contains("://"))
        {
            domain = domain[(domain.IndexOf("://", StringComparison.Ordinal) + 3)..];
        }

        domain = domain.Split('/')[0].Split(':')[0];
        return domain.StartsWith("www.", StringComparison.Ordinal) ? domain[4..] : domain;
    }

    private RSA GetVerificationKey()
    {
        if (_options.IsLicenseServer)
        {
            return GetSigningKey();
        }

        lock (_sync)
        {
            if (_verifyKey is not null)
            {
                return _verifyKey;
            }

            var key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_options.PublicKey.Trim()), out _);
            _verifyKey = key;
            return key;
        }
    }

    private RSA GetSigningKey()
    {
        lock (_sync)
        {
            if (_signingKey is not null)
            {
                return _signingKey;
            }

            var path = Path.IsPathRooted(_options.SigningKeyPath)
                ? _options.SigningKeyPath
                : Path.Combine(_env.ContentRootPath, _options.SigningKeyPath);

            // A fresh 2048-bit key is replaced by the file's contents when the file exists;
            // otherwise it is saved as base64 PKCS#1 so later runs sign with the same key.
            var key = RSA.Create(2048);
            if (File.Exists(path))
            {
                key.ImportRSAPrivateKey(Convert.FromBase64String(File.ReadAllText(path).Trim()), out _);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, Convert.ToBase64String(key.ExportRSAPrivateKey()));
                _logger.LogWarning("A new license signing key was generated at {Path}. Back it up — losing it invalidates every key you issue.", path);
            }

            _signingKey = key;
            return key;
        }
    }

    /// <summary>
    /// A null Owner or Plan is left out of the serialized payload, keeping keys shorter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Restores the standard alphabet and padding: a 10-character input gets (4 - 2) % 4 = 2 '='
    /// characters, while a length divisible by 4 gets none.
    /// </summary>
    private static byte[] FromBase64Url(string value)
    {
        var text = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
    }
}

/// <summary>
/// Short JSON names keep the encoded payload compact; the UTC properties are derived from the
/// Unix-second fields and not serialized.
/// </summary>
public class LicensePayload
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("dom")]
    public string Domain { get; set; } = string.Empty;

    [JsonPropertyName("own")]
    public string? Owner { get; set; }

    [JsonPropertyName("pln")]
    public string? Plan { get; set; }

    [JsonPropertyName("day")]
    public int Days { get; set; }

    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    [JsonIgnore]
    public DateTime IssuedUtc => DateTimeOffset.FromUnixTimeSeconds(IssuedAt).UtcDateTime;

    [JsonIgnore]
    public DateTime ExpiresUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAt).UtcDateTime;
}
