/*
 * Two immutable data records, where PublishResult embeds a ReportPackage alongside its remote
 * folder, URL and byte count.
 */
using System.Collections.Generic;

namespace JaltaBex.Reporting;

/// <summary>
/// Record equality compares the list members by reference, so two records holding separate lists
/// with the same contents are unequal.
/// </summary>
public sealed record ReportPackage(
    string Name,
    string Folder,
    string IndexPath,
    IReadOnlyList<string> AudioFiles,
    int ClipFailures,
    IReadOnlyList<string>? SealFiles = null);

public sealed record PublishResult(
    ReportPackage Package,
    string RemoteFolder,
    string Url,
    long Bytes,
    IReadOnlyList<string> DeletedOld,
    string? IndexUrl = null,
    string? IndexError = null);
