/*
 * Enumerations classifying recovered files by kind and recovery state.
 */
namespace FileRecovery.Core;

public enum FileKind { Photo, Video, Audio, Document, Archive, Other }
public enum FileState { Good, Unverified, Carved, RecycleBin, Partial, Suspect, Overwritten, Empty, Unsupported }
