/*
 * Immutable progress snapshot: files done, total files, current file.
 */
namespace DALSARIO.CodeScanner.Core;

public sealed record ScanProgress(int FilesDone, int FilesTotal, string CurrentFile);
