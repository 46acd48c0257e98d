/*
 * Checks the metadata disk cache against a local file source. A download is stored and then served
 * while it is valid, the newest stored copy is served when a download fails, and a failure with
 * nothing stored throws. Each test gets its own cache directory and source file, both removed in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Sustainsys.Saml2.Metadata;
using Xunit;

public class MetadataDiskCacheTests : IDisposable
{
    private readonly string cache = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    private readonly string source = Path.GetTempFileName();

    public void Dispose()
    {
        Directory.Delete(cache, true);
        File.Delete(source);
    }

    /// <summary>
    /// Writes a one-element metadata document with the given validUntil, or leaves the source as it
    /// is when null. It then reads the source through the cache by its file URI.
    /// </summary>
    private string Read(string validUntil, List<string> log = null)
    {
        if (validUntil != null)
            File.WriteAllText(source, $"<EntityDescriptor validUntil=\"{validUntil}\"/>");
        using var reader = new StreamReader(MetadataDiskCache.OpenReadWithCache(
            new Uri(source).AbsoluteUri, cache, 60, log == null ? null : log.Add));
        return reader.ReadToEnd();
    }

    [Fact]
    public void OpenReadWithCache_StoresDownloadStampedWithExpiry_ThenServesTheStoredCopy()
    {
        Assert.Contains("2099-05-01T10:15:30Z", Read("2099-05-01T10:15:30Z"));

        // The stored file name carries the expiry to the minute, so 10:15:30 becomes 1016. The
        // override is handed out once and then reports none.
        Assert.EndsWith(".209905011016", Assert.Single(Directory.GetFiles(cache)));
        Assert.True(MetadataDiskCache.TryConsumeValidUntilOverride(out var validUntil));
        Assert.Equal(new DateTime(2099, 5, 1, 10, 16, 0, DateTimeKind.Utc), validUntil);
        Assert.False(MetadataDiskCache.TryConsumeValidUntilOverride(out _));

        // The source now says June, but the still-valid stored May copy is returned.
        Assert.Contains("2099-05-01T10:15:30Z", Read("2099-06-01T00:00:00Z"));
        Assert.True(MetadataDiskCache.TryConsumeValidUntilOverride(out validUntil));
        Assert.Equal(new DateTime(2099, 5, 1, 10, 16, 0, DateTimeKind.Utc), validUntil);
    }

    [Fact]
    public void OpenReadWithCache_AfterFailedDownload_ServesNewestCopyEvenExpired()
    {
        Read("2000-01-01T00:00:00Z");
        Read("2001-01-01T00:00:00Z");
        File.Delete(source);
        var log = new List<string>();

        // With the source deleted the download fails, and the 2001 copy, the newer of the two, is
        // served even though it is expired.
        Assert.Contains("2001-01-01", Read(null, log));

        Assert.Contains("as fallback after failure", Assert.Single(log));
        Assert.True(MetadataDiskCache.TryConsumeValidUntilOverride(out var validUntil));
        // The fallback copy is given an expiry about ten minutes ahead of the read.
        Assert.InRange(validUntil.Value, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(10));
    }

    [Fact]
    public void OpenReadWithCache_AfterFailedDownloadWithNoCopy_Throws()
    {
        File.Delete(source);

        Assert.Throws<WebException>(() => Read(null));
    }
}
