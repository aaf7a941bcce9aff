/*
 * Enumerations classifying recovered files by kind and recovery state.
 */
namespace FileRecovery.Core;

public enum FileKind { Photo, Video, Audio, Document, Archive, Other }
/// <summary>
/// Order matters: Recoverable treats every state up to and including Partial as recoverable, so
/// inserting a value moves that cutoff.
/// </summary>
public enum FileState { Good, Unverified, Carved, RecycleBin, Partial, Suspect, Overwritten, Empty, Unsupported }

/// <summary>Tarama ve kurtarma ilerlemesi; Fraction 0…1, bilinmiyorsa -1.</summary>
public sealed record ScanProgress(string Text, double Fraction);
