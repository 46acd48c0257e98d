/*
 * Serves metadata XML from a disk cache, downloading it only when no cached copy is still valid.
 * Each copy is a file named after a hash of the lower-cased location plus a twelve-digit UTC stamp
 * of its validUntil, so expiry is read from names alone. When a download or write fails, the
 * newest cached copy is served whatever its stamp. Every path that returns a stream also records
 * an effective validUntil in thread-local fields, which TryConsumeValidUntilOverride reads once on
 * the same thread.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Sustainsys.Saml2.Metadata;

internal static class MetadataDiskCache
{
    /// <summary>
    /// Minutes added to the current time as the validUntil reported for a stale fallback copy, so
    /// the source is tried again soon.
    /// </summary>
    private const int FailureValidUntilCushionMinutes = 10;

    /// <summary>
    /// Each thread has its own override, so concurrent opens on different threads don't overwrite
    /// each other's value.
    /// </summary>
    [ThreadStatic]
    private static DateTime? _validUntilOverrideUtc;

    [ThreadStatic]
    private static bool _hasValidUntilOverride;

    /// <summary>
    /// Floors to the minute and adds one, so the stamp is never earlier than the real validUntil:
    /// 10:15:30 and 10:15:00 both become 10:16. SpecifyKind relabels the value as UTC without
    /// converting it.
    /// </summary>
    private static DateTime NormalizeValidUntilForFile(DateTime validUntilUtc)
    {
        validUntilUtc = DateTime.SpecifyKind(validUntilUtc, DateTimeKind.Utc);

        var floored = new DateTime(
            validUntilUtc.Year, validUntilUtc.Month, validUntilUtc.Day,
            validUntilUtc.Hour, validUntilUtc.Minute, 0,
            DateTimeKind.Utc);

        return floored.AddMinutes(1);
    }

    internal static void SetValidUntilOverride(DateTime validUntilUtc)
    {
        _validUntilOverrideUtc = DateTime.SpecifyKind(validUntilUtc, DateTimeKind.Utc);
        _hasValidUntilOverride = true;
    }

    /// <summary>
    /// Returns the value set by the last SetValidUntilOverride on this thread and clears it, so a
    /// second call returns false until another open sets it again.
    /// </summary>
    internal static bool TryConsumeValidUntilOverride(out DateTime? validUntilUtc)
    {
        if (_hasValidUntilOverride && _validUntilOverrideUtc.HasValue)
        {
            validUntilUtc = _validUntilOverrideUtc.Value;
            _validUntilOverrideUtc = null;
            _hasValidUntilOverride = false;
            return true;
        }

        validUntilUtc = null;
        return false;
    }

    internal static Stream OpenReadWithCache(
        string metadataLocation,
        string cacheDirectory,
        int fallbackCacheMinutes,
        Action<string> logInfo = null,
        Action<string, Exception> logError = null)
    {
        if (metadataLocation == null) throw new ArgumentNullException(nameof(metadataLocation));
        if (cacheDirectory == null) throw new ArgumentNullException(nameof(cacheDirectory));

        // Different casings of one location map to the same hash and therefore the same cache
        // files.
        var normalized = metadataLocation.ToLowerInvariant();
        var hash = ((uint)normalized.GetHashCode()).ToString("x8", CultureInfo.InvariantCulture);

        var nowUtc = DateTime.UtcNow;
        // This lookup runs before the try, so an exception from enumerating cacheDirectory reaches
        // the caller without a download attempt.
        var cachedPath = FindBestValidCacheFile(cacheDirectory, hash, nowUtc, out var cachedFileValidUntilUtc);
        if (cachedPath != null)
        {
            logInfo?.Invoke($"[MD-CACHE] Using cached metadata file '{cachedPath}' validUntilUtc={cachedFileValidUntilUtc:O}");
            SetValidUntilOverride(cachedFileValidUntilUtc);
            return new MemoryStream(File.ReadAllBytes(cachedPath), writable: false);
        }

        byte[] xmlBytes = null;
        DateTime validUntilUtc = DateTime.MinValue;
        string targetPath = null;

        try
        {
            xmlBytes = DownloadBytes(metadataLocation);
            validUntilUtc = NormalizeValidUntilForFile(
                CalculateValidUntilUtc(xmlBytes, fallbackCacheMinutes));

            var validForFilePart = validUntilUtc.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
            targetPath = Path.Combine(cacheDirectory, $"{hash}.{validForFilePart}");

            // Written under a temporary name and then moved into place, so a stamped file is
            // never seen half written.
            var tempPath = $"{targetPath}.{Guid.NewGuid():N}";
            File.WriteAllBytes(tempPath, xmlBytes);
            // File.Move won't replace an existing file, so any earlier file with the same stamp is
            // removed first; Delete does nothing when there is none.
            File.Delete(targetPath);
            File.Move(tempPath, targetPath);

            logInfo?.Invoke($"[MD-CACHE] Downloaded and cached metadata to '{targetPath}' validUntilUtc={validUntilUtc:O}");
            SetValidUntilOverride(validUntilUtc);
            return new MemoryStream(xmlBytes, writable: false);
        }
        catch (Exception ex)
        {
            // Any exception from download or write lands here; if the download succeeded but the
            // write failed, those bytes are discarded and a cached copy or the exception is used
            // instead.
            logError?.Invoke($"[MD-CACHE] Download and/or cache write failed for '{metadataLocation}'. Attempting cache fallback.", ex);

            // Unlike the first lookup, expired files qualify here; with no cached file at all, the
            // original exception is rethrown.
            var fallbackPath = FindNewestCacheFile(cacheDirectory, hash, out var fallbackValidUntilUtc);
            if (fallbackPath != null)
            {
                var fallbackOverrideValidUntilUtc = DateTime.UtcNow.AddMinutes(FailureValidUntilCushionMinutes);

                logInfo?.Invoke(
                    $"[MD-CACHE] Using cached metadata file '{fallbackPath}' as fallback after failure. " +
                    $"fileValidUntilUtc={fallbackValidUntilUtc:O} overrideValidUntilUtc={fallbackOverrideValidUntilUtc:O} " +
                    $"(+{FailureValidUntilCushionMinutes}m cushion)");

                SetValidUntilOverride(fallbackOverrideValidUntilUtc);
                return new MemoryStream(File.ReadAllBytes(fallbackPath), writable: false);
            }

            throw;
        }
    }

    private static string FindBestValidCacheFile(string dir, string hashPart, DateTime nowUtc, out DateTime bestValidUntilUtc)
    {
        bestValidUntilUtc = DateTime.MinValue;
        string best = null;

        foreach (var path in Directory.EnumerateFiles(dir, hashPart + ".*"))
        {
            if (!TryParseValidUntilFromFileName(path, out var untilUtc)) continue;
            // A stamp equal to now still counts as valid; among valid files the latest stamp wins.
            if (untilUtc < nowUtc) continue;

            if (untilUtc > bestValidUntilUtc)
            {
                bestValidUntilUtc = untilUtc;
                best = path;
            }
        }

        return best;
    }

    private static string FindNewestCacheFile(string dir, string hashPart, out DateTime newestValidUntilUtc)
    {
        newestValidUntilUtc = DateTime.MinValue;
        string newest = null;

        foreach (var path in Directory.EnumerateFiles(dir, hashPart + ".*"))
        {
            if (!TryParseValidUntilFromFileName(path, out var untilUtc)) continue;

            if (untilUtc > newestValidUntilUtc)
            {
                newestValidUntilUtc = untilUtc;
                newest = path;
            }
        }

        return newest;
    }

    private static bool TryParseValidUntilFromFileName(string path, out DateTime validUntilUtc)
    {
        validUntilUtc = DateTime.MinValue;

        var ext = Path.GetExtension(path);
        // Requires a dot plus twelve digits, which also rules out temporary files, whose extension
        // is a 32-character GUID.
        if (string.IsNullOrEmpty(ext) || ext.Length != 13) return false;

        var ts = ext.Substring(1);
        if (ts.Length != 12 || !ts.All(char.IsDigit)) return false;

        if (DateTime.TryParseExact(ts, "yyyyMMddHHmm", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
        {
            validUntilUtc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return true;
        }

        return false;
    }

    private static byte[] DownloadBytes(string metadataLocation)
    {
        using var wc = new WebClient();
        using var stream = wc.OpenRead(metadataLocation);
        using var ms = new MemoryStream();

        var buffer = new byte[64 * 1024];
        while (true)
        {
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Uses the validUntil attribute of the root element only; a missing or unparsable attribute,
    /// or XML that fails to load, gives now plus fallbackCacheMinutes. With zero minutes at
    /// 10:15:30 the file is stamped 10:16 and reused until then.
    /// </summary>
    private static DateTime CalculateValidUntilUtc(byte[] xmlBytes, int fallbackCacheMinutes)
    {
        try
        {
            using var ms = new MemoryStream(xmlBytes, writable: false);
            var doc = XDocument.Load(ms, LoadOptions.None);

            var root = doc.Root;
            var validUntil = root?.Attribute("validUntil")?.Value;

            if (!string.IsNullOrEmpty(validUntil))
            {
                if (DateTimeOffset.TryParse(validUntil, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dto))
                {
                    return dto.UtcDateTime;
                }
            }
        }
        catch
        {
        }

        return DateTime.UtcNow.AddMinutes(fallbackCacheMinutes);
    }
}
