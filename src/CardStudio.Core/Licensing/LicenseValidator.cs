/*
 * Checks and stores offline license keys of the form "CS1-" + base64url payload + "." + base64url
 * signature, where the Ed25519 signature covers the payload text as written, not its decoded
 * bytes. ValidateOffline checks the format, the signature and the payload fields. TryLoadValidKey
 * feeds the stored key file through that same check, and TryActivate validates a pasted key before
 * writing it to the per-user key path through a temporary file. The clock is injectable so that
 * expiry can be tested, and I/O or access errors become false results instead of exceptions.
 */
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace CardStudio.Core.Licensing;

public sealed class LicenseValidator
{
    private const string Prefix = "CS1-";
    /// <summary>
    /// Caps both the trimmed key text, counted in characters, and the key file, counted in bytes.
    /// </summary>
    private const int MaxKeyLength = 4096;
    private readonly byte[] _publicKey;
    private readonly string _keyPath;
    private readonly TimeProvider _clock;
    /// <summary>
    /// The public key is copied into a new array, so later changes to the caller's buffer do not
    /// affect verification.
    /// </summary>
    public LicenseValidator(ReadOnlySpan<byte> publicKey, string? keyPath = null, TimeProvider? clock = null)
    {
        if (publicKey.Length != Ed25519.PublicKeySize)
            throw new ArgumentException("The Ed25519 public key must be 32 bytes.", nameof(publicKey));
        _publicKey = publicKey.ToArray();
        _keyPath = keyPath ?? GetKeyPath();
        _clock = clock ?? TimeProvider.System;
    }
    /// <summary>
    /// On macOS the file goes under Library/Application Support in the user profile; elsewhere it
    /// goes under local application data, which DoNotVerify returns even before the folder exists.
    /// </summary>
    private static string GetKeyPath() =>
        Path.Combine(OperatingSystem.IsMacOS()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CardStudio", "license.key");
    public bool ValidateOffline(string? licenseKey, out LicensePayload? payload)
    {
        payload = null; var key = licenseKey?.Trim();
        if (key is null || key.Length > MaxKeyLength || !key.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // The dot must follow at least one payload character and be the only dot in the key, so
        // "CS1-.x" and keys with two dots are rejected.
        int dot = key.IndexOf('.', Prefix.Length); if (dot <= Prefix.Length || dot != key.LastIndexOf('.')) return false;
        var payloadText = key[Prefix.Length..dot];
        // The signature must decode to exactly Ed25519.SignatureSize bytes, and the payload must
        // decode as well, before any signature work is done.
        if (!TryDecode(key[(dot + 1)..], out var sig)
            || sig.Length != Ed25519.SignatureSize
            || !TryDecode(payloadText, out var json)) return false;
        // The signed message is the UTF-8 of the base64url payload text, so the JSON is parsed
        // only after this verification passes.
        var message = Encoding.UTF8.GetBytes(payloadText);
        if (!Ed25519.Verify(sig, 0, _publicKey, 0, message, 0, message.Length)) return false;
        try
        {
            var parsed = JsonSerializer.Deserialize<LicensePayload>(json);
            // Because && binds tighter than ||, the last test reads as "ExpiresAt is set and now
            // is at or past it"; a null ExpiresAt means the key never expires.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.LicenseId)
                || string.IsNullOrWhiteSpace(parsed.Email) || parsed.Product != "cardstudio-pro"
                || parsed.Tier != "lifetime" || parsed.IssuedAt == default || parsed.MaxSeats < 1
                || parsed.ExpiresAt is not null && _clock.GetUtcNow() >= parsed.ExpiresAt.Value) return false;
            payload = parsed;
            return true;
        }
        catch (JsonException) { return false; }
    }
    public bool TryLoadValidKey(out LicensePayload? payload)
    {
        payload = null;
        try
        {
            using var stream = File.OpenRead(_keyPath);
            // Oversized files are rejected before reading, and ValidateOffline trims the text, so
            // a trailing newline in the file is harmless.
            if (stream.Length > MaxKeyLength) return false;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return ValidateOffline(reader.ReadToEnd(), out payload);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
    public bool TryActivate(string key, out string message)
    {
        if (!ValidateOffline(key, out _))
        {
            message = "This key is invalid or expired. Paste the full CS1 key from your purchase email.";
            return false;
        }
        // The random suffix gives each activation its own temporary file next to the target, so
        // CreateNew does not collide and the later move stays within one folder.
        var tempPath = _keyPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_keyPath)!);
            // On non-Windows systems the new file is readable and writable by its owner only.
            using var stream = new FileStream(tempPath, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = OperatingSystem.IsWindows()
                    ? null
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(key.Trim());
            // Moving the finished temporary file over the target replaces any previous key only
            // after the new key is fully written.
            File.Move(tempPath, _keyPath, overwrite: true);
            message = "CardStudio is activated. Full exports are unlocked."; return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            message = "CardStudio couldn’t save the license on this computer. Check that your user folder is writable and try again.";
            return false;
        }
        finally { try { File.Delete(tempPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
    private static bool TryDecode(string text, out byte[] bytes)
    {
        // Only ASCII letters, digits, '-' and '_' are accepted, so padding '=' and the standard
        // '+' and '/' are rejected.
        bytes = []; if (text.Length == 0 || text.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_')) return false;
        // A length of 4n+1 can never be valid base64, so it is rejected; other lengths are padded
        // to a multiple of 4, so 22 characters get "==" to reach 24.
        var base64 = text.Replace('-', '+').Replace('_', '/'); if (base64.Length % 4 == 1) return false;
        bytes = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
        // Re-encoding and comparing rejects text whose unused trailing bits are non-zero, so each
        // byte string has exactly one accepted spelling.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') == text;
    }
}
