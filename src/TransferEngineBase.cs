/*
 * Drives one batch of uploads, downloads, deletions or listings between the local file system and
 * a side reached only through abstract members that a derived engine supplies. StartBatch records
 * the settings in a new TransferState, picks separators by direction, normalizes and queues each
 * request, and computes each request's target. BuildHierarchy then walks the items depth-first,
 * using PendingItems as a stack, so that in ProcessedItems every directory comes after its own
 * contents. ProcessItems walks that list backward: it creates each directory before its contents,
 * transfers or deletes files, and for deletes and tree moves removes source directories once their
 * contents are done; listings only refresh the items. Problems pass through ReportProblem and
 * ResolveProblem, which ask a handler for a reaction and check it against an allowed set, and
 * callers loop on Retry and Rename, stop on Skip, and let Fail and Cancel throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using Rebex.IO;

/// <summary>
/// Base of transfer engines that walk a batch of items and upload, download, delete or list them.
/// </summary>
internal abstract class TransferEngineBase
{
    /// <summary>
    /// Problem kinds kept as casts of the enum's underlying values; they are chosen by item kind
    /// for vanished items, names with invalid characters, and deletions that fail.
    /// </summary>
    private const TransferProblemType MissingFileProblem = (TransferProblemType)7;
    private const TransferProblemType InvalidFileNameProblem = (TransferProblemType)8;
    private const TransferProblemType InvalidDirectoryNameProblem = (TransferProblemType)9;
    private const TransferProblemType MissingDirectoryProblem = (TransferProblemType)10;
    private const TransferProblemType MissingLinkProblem = (TransferProblemType)11;
    private const TransferProblemType DeleteFileProblem = (TransferProblemType)16;
    private const TransferProblemType DeleteDirectoryProblem = (TransferProblemType)17;

    // reactions that are always offered to the problem handler
    private const BatchProblemReactions AlwaysAllowedReactions = (BatchProblemReactions)33024;

    /// <summary>
    /// Shared progress record for the batch: StartBatch replaces it, the walk keeps moving its
    /// current item and paths, and the file and byte counters it holds are what OnStepChanged hands
    /// to the progress events.
    /// </summary>
    protected TransferState State;
    /// <summary>
    /// Separator sets for the source and target sides, filled by StartBatch with one entry when a
    /// side's primary and alternate separators are equal and with two otherwise.
    /// </summary>
    protected char[] SourceSeparators;
    protected char[] TargetSeparators;
    /// <summary>
    /// The batch's requests; StartBatch stores them and rewrites each one's BaseDirectory and
    /// TargetPath in place.
    /// </summary>
    private TransferItemCollection items;
    private string targetPath;
    private TransferMethod transferMethod;
    private Phase transferPhase;
    private LinkProcessingMode linkMode;
    private ExistingFileMode existingFileMode;
    /// <summary>
    /// Cursor of ProcessItems' backward walk over ProcessedItems. SkipDirectoryContents moves it
    /// past a skipped directory's contents, and GetPreviousItem reads the entry just below it.
    /// </summary>
    private int processedIndex;
    /// <summary>
    /// On upload the source pair comes from the platform and the target pair from the derived
    /// engine; every other action swaps them.
    /// </summary>
    private char sourceSeparator;
    private char sourceAltSeparator;
    private char targetSeparator;
    private char targetAltSeparator;
    /// <summary>
    /// Lazily built cache behind DefaultInvalidCharacters, shared by all instances.
    /// </summary>
    private static char[] defaultInvalidCharacters;

    /// <summary>
    /// BuildHierarchy uses this as a stack. It examines the last entry, a directory's listed
    /// children are pushed above it, and the directory is popped only on its second visit, after
    /// all of them.
    /// </summary>
    protected List<PendingItem> PendingItems = new List<PendingItem>();
    /// <summary>
    /// Filled in traversal order, so each directory's descendants form one contiguous run just
    /// before the directory itself. ProcessItems reads it from the end, which puts every directory
    /// ahead of its contents.
    /// </summary>
    protected List<PendingItem> ProcessedItems = new List<PendingItem>();

    protected TransferEngineBase()
    {
    }

    protected abstract bool CanResolveLinks { get; }
    protected abstract char PrimarySeparator { get; }
    protected abstract char AlternateSeparator { get; }
    protected abstract char[] InvalidCharacters { get; }
    protected abstract string ConvertPath(string path);
    protected abstract FileItem ResolveItem(string path, bool strict, FileItem original);
    protected abstract FileItem GetItem(string path, FileItem original);
    /// <summary>
    /// Called for non-upload actions where ListLocalDirectory is called on upload: with enqueue
    /// true while listing during traversal, and with enqueue false in DeleteItem, which compares
    /// the result with zero.
    /// </summary>
    protected abstract int CountEntries(PendingItem item, bool enqueue);
    protected abstract bool HasProblemHandler();
    protected abstract Exception CreateException(string message);
    protected abstract Exception CreateProblem(string message, Exception innerException, TransferProblemType problemType);
    protected abstract void CreateRemoteDirectory(string path);
    protected abstract long UploadFile(FileItem source, FileItem target, string sourcePath, string targetPath, bool overwrite);
    protected abstract long UploadFile(FileItem source, FileItem target, string sourcePath, string targetPath, long sourceOffset, long targetOffset);
    protected abstract long DownloadFile(FileItem source, FileItem target, string sourcePath, string targetPath, bool overwrite);
    protected abstract long DownloadFile(FileItem source, FileItem target, string sourcePath, string targetPath, long sourceOffset, long targetOffset);
    protected abstract void CreateLink(FileItem item, string path);
    protected abstract void ThrowIfCancelled();
    protected abstract Exception WrapException(Exception error);
    /// <summary>
    /// ResolveProblem reads report.Reaction, and NewName for renames, after this returns, and acts
    /// on them.
    /// </summary>
    protected abstract void OnProblem(ProblemReport report, FileItem remoteItem, FileItem localItem);
    protected abstract object UserState { get; }
    protected abstract bool ReportsStartEvents { get; }
    protected abstract bool ReportsProgressCounters { get; }
    protected abstract bool ReportsCompletionEvents { get; }
    protected abstract void RaiseOperationStarted(object e);
    protected abstract void RaiseProgressChanged(object e);
    protected abstract void RaiseItemCompleted(object e);

    /// <summary>
    /// Always the platform's separators, because StartBatch gives the platform pair to the source
    /// on upload and to the target for every other action.
    /// </summary>
    protected char[] PrimarySeparators
    {
        get { return SelectForUpload(SourceSeparators, TargetSeparators); }
    }

    /// <summary>
    /// Always the derived engine's own separators, the counterpart of PrimarySeparators;
    /// GetItemName and FindItem use them for remote-side paths.
    /// </summary>
    protected char[] SecondarySeparators
    {
        get { return SelectForDownload(SourceSeparators, TargetSeparators); }
    }

    protected bool IsUpload
    {
        get { return State.IsUpload; }
    }

    protected bool IsDownload
    {
        get { return State.IsDownload; }
    }

    protected bool IsUploadOrDownload
    {
        get { return State.IsUpload || State.IsDownload; }
    }

    protected bool IsDeleting
    {
        get { return State.IsDeleting; }
    }

    protected bool IsResumable
    {
        get { return State.IsResumable; }
    }

    /// <summary>
    /// Only uploads and downloads map source paths onto target paths; deleting and listing work on
    /// source paths alone.
    /// </summary>
    protected bool UsesRelativePaths
    {
        get { return IsUploadOrDownload; }
    }

    protected bool IsMoveOperation
    {
        get { return transferMethod == TransferMethod.Move; }
    }

    /// <summary>
    /// True only for a move whose phase is the enum's default value. ProcessItems then queues each
    /// source directory whose target was made or found, so it can be removed after its contents.
    /// </summary>
    protected bool IsMoveOfTree
    {
        get { return transferMethod == TransferMethod.Move && transferPhase == default(Phase); }
    }

    /// <summary>
    /// A non-default value makes TransferContents copy attributes after each file. The base
    /// PreserveRemoteAttributes throws, so an engine that returns a non-default value must override
    /// it if it uploads.
    /// </summary>
    protected virtual Options AttributeFlagsOption
    {
        get { return default(Options); }
    }

    protected virtual DateTimePrecision TimeToleranceOption
    {
        get { return default(DateTimePrecision); }
    }

    protected virtual Priority ItemOptionsDefault
    {
        get { return default(Priority); }
    }

    /// <summary>
    /// When true, downloads and deletes look each item up again just before acting on it, as
    /// uploads do when processing and transferring, so changes made since the traversal are picked
    /// up.
    /// </summary>
    protected virtual bool RetriesMissingItems
    {
        get { return false; }
    }

    /// <summary>
    /// When true, NormalizePath keeps trailing separators on local paths instead of trying to trim
    /// them.
    /// </summary>
    protected virtual bool KeepsTrailingSeparator
    {
        get { return false; }
    }

    /// <summary>
    /// When true, non-upload actions accept items that are neither file nor directory instead of
    /// raising a NotFileOrDirectory problem.
    /// </summary>
    protected virtual bool AllowsSpecialItems
    {
        get { return false; }
    }

    /// <summary>
    /// CheckTargetPath reads this flag on upload and ThrowsOnMissingTarget for other actions to
    /// decide whether a missing target directory throws or is accepted.
    /// </summary>
    protected virtual bool ThrowsOnMissingSource
    {
        get { return true; }
    }

    protected virtual bool ThrowsOnMissingTarget
    {
        get { return true; }
    }

    /// <summary>
    /// A local path that uploads leave out. A request equal to it throws, and ListLocalDirectory
    /// skips entries equal to it; both compare ordinally and ignore case.
    /// </summary>
    protected virtual string ExcludedItemPath
    {
        get { return null; }
    }

    /// <summary>
    /// Message for the InvalidOperationException that QueueRequestedItems throws when an upload
    /// request names ExcludedItemPath.
    /// </summary>
    protected virtual string BuildSelfTransferMessage(string path)
    {
        return StringUtilities.Format(StringLookup.GetString(48788), new object[] { path });
    }

    /// <summary>
    /// Built once from the platform's invalid file-name characters and cached. IsValidName and
    /// ResolveProblem use it for every action except upload.
    /// </summary>
    protected static char[] DefaultInvalidCharacters
    {
        get
        {
            if (defaultInvalidCharacters == null)
                defaultInvalidCharacters = CoreUtilities.GetInvalidFileNameChars();
            return defaultInvalidCharacters;
        }
    }

    /// <summary>
    /// Maps the batch's existing-file mode to the default reaction TransferFile offers for an
    /// existing target. Resume needs a file target and becomes Skip when the source is not longer,
    /// for example a 500-byte source over a 500-byte file. An unknown mode throws
    /// ArgumentException.
    /// </summary>
    private static BatchProblemReactions GetDefaultReaction(ExistingFileMode mode, bool targetIsFile, bool canResume)
    {
        switch (mode)
        {
            case ExistingFileMode.Skip:
                return BatchProblemReactions.Skip;
            case ExistingFileMode.Overwrite:
                return BatchProblemReactions.Overwrite;
            case ExistingFileMode.OverwriteIfOlder:
                return BatchProblemReactions.OverwriteIfOlder;
            case ExistingFileMode.OverwriteIfDifferentSize:
                return BatchProblemReactions.OverwriteIfDifferentSize;
            case ExistingFileMode.OverwriteIfDifferentChecksum:
                return BatchProblemReactions.OverwriteIfDifferentChecksum;
            case ExistingFileMode.Resume:
                // Nothing can be resumed into a directory, so the default falls back to failing.
                if (!targetIsFile)
                    return BatchProblemReactions.Fail;
                return canResume ? BatchProblemReactions.Resume : BatchProblemReactions.Skip;
            case ExistingFileMode.Rename:
                return BatchProblemReactions.Rename;
            case ExistingFileMode.Fail:
                return BatchProblemReactions.Fail;
            default:
                throw new ArgumentException(StringLookup.GetString(48985), StringLookup.GetString(49015));
        }
    }

    /// <summary>
    /// Maps the link mode to HandleLink's default reaction; an unknown mode throws
    /// ArgumentException.
    /// </summary>
    private static BatchProblemReactions GetLinkReaction(LinkProcessingMode mode)
    {
        switch (mode)
        {
            case LinkProcessingMode.Follow:
                return BatchProblemReactions.FollowLink;
            case LinkProcessingMode.Skip:
                return BatchProblemReactions.Skip;
            case LinkProcessingMode.Fail:
                return BatchProblemReactions.Fail;
            default:
                throw new ArgumentException(StringLookup.GetString(48998), StringLookup.GetString(48909));
        }
    }

    /// <summary>
    /// Returns the first argument on upload and the second for every other action. Because the
    /// source is local on upload and the target is local otherwise, the ForUpload helpers always
    /// pick the local-side path or item.
    /// </summary>
    protected T SelectForUpload<T>(T uploadValue, T downloadValue)
    {
        if (!IsUpload)
            return downloadValue;
        return uploadValue;
    }

    /// <summary>
    /// Mirror of SelectForUpload: it gives the remote-side value. When null is passed as the second
    /// argument it returns null on upload, which is how callers give a problem report an item on
    /// one side only.
    /// </summary>
    protected T SelectForDownload<T>(T uploadValue, T downloadValue)
    {
        if (!IsUpload)
            return uploadValue;
        return downloadValue;
    }

    protected string SelectNameForUpload(string sourcePath, string targetPath)
    {
        return SelectForUpload(sourcePath, targetPath);
    }

    protected string SelectNameForDownload(string sourcePath, string targetPath)
    {
        return SelectForDownload(sourcePath, targetPath);
    }

    protected FileItem SelectItemForUpload(FileItem source, FileItem target)
    {
        return SelectForUpload(source, target);
    }

    protected FileItem SelectItemForDownload(FileItem source, FileItem target)
    {
        return SelectForDownload(source, target);
    }

    protected virtual void OnBatchStarting()
    {
        LogMessage(StringLookup.GetString(48959));
    }

    /// <summary>
    /// Listing batches raise no BatchCompleted step; every other action reports it before logging.
    /// </summary>
    protected virtual void OnBatchCompleted()
    {
        if (State.Action != TransferAction.Listing)
            OnStepChanged(TransferStep.BatchCompleted);

        LogMessage(StringLookup.GetString(48929));
    }

    /// <summary>
    /// Normalizes a request or target path for its side. An empty path is replaced by a fixed
    /// lookup string first. Remote paths go to ConvertPath. Local paths are made absolute, and lose
    /// trailing separators only when the trimmed form resolves to the same full path, so trimming
    /// never changes which location is meant.
    /// </summary>
    private string NormalizePath(string path, bool isSource)
    {
        if (string.IsNullOrEmpty(path))
            path = StringLookup.GetString(18389);

        // isSource equals IsUpload only for local paths, because the source is local on upload and
        // the target is local otherwise.
        if (IsUpload != isSource)
            return ConvertPath(path);

        path = FileHelper.ResolveFullPath(path);
        if (KeepsTrailingSeparator)
            return path;

        string trimmed = path.TrimEnd(PrimarySeparators);
        if (trimmed.Length > 0 && trimmed == FileHelper.ResolveFullPath(trimmed))
            return trimmed;

        return path;
    }

    /// <summary>
    /// Returns a path's last segment and ignores trailing separators. For "a/b/" it gives "b", or
    /// "b/" when appendSeparator is set. A trailing separator is only appended back if the input
    /// had one.
    /// </summary>
    protected static string GetPathSegment(string path, char[] separators, char separator, bool appendSeparator)
    {
        string trimmed = path.TrimEnd(separators);
        bool hadTrailingSeparator = path.Length > trimmed.Length;
        int index = StringUtilities.LastIndexOfAny(trimmed, separators);

        if (index < 0)
            path = trimmed;
        else
            path = trimmed.Substring(index + 1);

        // A path made only of separators trims to nothing, so one separator is returned: "/" gives
        // "/" rather than an empty name.
        if ((appendSeparator || trimmed.Length == 0) && hadTrailingSeparator)
            return path + separator;

        return path;
    }

    /// <summary>
    /// Replaces the last segment, ignoring trailing separators. For example "dir/old" with "new"
    /// gives "dir/new", and "old/" gives just "new".
    /// </summary>
    private static string ReplaceName(string path, char[] separators, string newName)
    {
        path = path.TrimEnd(separators);
        int index = StringUtilities.LastIndexOfAny(path, separators);
        if (index >= 0)
            return path.Substring(0, index + 1) + newName;
        return newName;
    }

    /// <summary>
    /// Maps an item's source path into its request's target. For flattened requests, directories
    /// map to the target itself and files to the target plus their name. Otherwise the part after
    /// BaseDirectory is appended. Example: base "/src", item "/src/a/f.txt" and target "C:\t" with
    /// "\" as separator give relative "/a/f.txt", converted to "\a\f.txt", and the result
    /// "C:\t\a\f.txt".
    /// </summary>
    private string GetTargetPath(PendingItem item)
    {
        string sourcePath = item.CurrentPath;
        RequestItem request = item.PathFilter;
        string relativePath;

        if (request.Options.Flatten)
        {
            if (item.CurrentItem.IsDirectory)
                return request.TargetPath;

            relativePath = GetPathSegment(sourcePath, SourceSeparators, targetSeparator, false);
        }
        else
        {
            // The request's own base item, or any path no longer than it, lands on the request's
            // target path itself.
            if (sourcePath.Length <= request.BaseDirectory.Length)
                return request.TargetPath;

            // The prefix test ignores case; a source path outside its request's base throws
            // InvalidOperationException.
            if (!sourcePath.StartsWith(request.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(49094), new object[] { sourcePath, request.BaseDirectory }));

            relativePath = sourcePath.Substring(request.BaseDirectory.Length);
        }

        if (relativePath.Length == 0)
            return request.TargetPath;

        // When the relative part starts with a target separator that is not also a source
        // separator, it is joined after the trimmed target and one separator; every other case
        // goes through CombinePaths.
        bool startsWithSourceSeparator = relativePath[0] == sourceSeparator || relativePath[0] == sourceAltSeparator;
        bool startsWithTargetSeparator = relativePath[0] == targetSeparator || relativePath[0] == targetAltSeparator;

        if (startsWithTargetSeparator && !startsWithSourceSeparator)
            return request.TargetPath.TrimEnd(TargetSeparators) + targetSeparator + ConvertSeparators(relativePath);

        return CombinePaths(request.TargetPath, ConvertSeparators(relativePath), false);
    }

    /// <summary>
    /// Rewrites source separators to the target's primary one. The alternate is replaced only when
    /// it differs from both. Example: source "\" and "/" with target "/" turns "a\b/c" into
    /// "a/b/c".
    /// </summary>
    private string ConvertSeparators(string path)
    {
        if (sourceSeparator != targetSeparator)
            path = path.Replace(sourceSeparator, targetSeparator);

        if (sourceAltSeparator != targetSeparator && sourceSeparator != sourceAltSeparator)
            path = path.Replace(sourceAltSeparator, targetSeparator);

        return path;
    }

    /// <summary>
    /// Joins two paths with exactly one separator at the seam. ("t", "x") gives "t/x", ("t/", "x")
    /// gives "t/x", and ("t/", "/x") trims the base to "t" and gives "t/x". An empty base returns
    /// the path unchanged.
    /// </summary>
    protected string CombinePaths(string basePath, string path, bool useSourceSeparators)
    {
        if (basePath.Length == 0)
            return path;

        char separator = useSourceSeparators ? sourceSeparator : targetSeparator;
        char altSeparator = useSourceSeparators ? sourceAltSeparator : targetAltSeparator;

        bool baseEndsWithSeparator = basePath[basePath.Length - 1] == separator || basePath[basePath.Length - 1] == altSeparator;
        bool pathStartsWithSeparator = path.Length > 0 && (path[0] == separator || path[0] == altSeparator);

        if (!pathStartsWithSeparator && !baseEndsWithSeparator)
            return basePath + separator + path;

        if (pathStartsWithSeparator && baseEndsWithSeparator)
            return basePath.TrimEnd(new char[] { separator, altSeparator }) + path;

        return basePath + path;
    }

    /// <summary>
    /// An empty name is invalid. Uploads check the derived engine's invalid characters, and every
    /// other action checks the platform's.
    /// </summary>
    protected bool IsValidName(string name)
    {
        if (name.Length > 0)
            return name.IndexOfAny(IsUpload ? InvalidCharacters : DefaultInvalidCharacters) < 0;
        return false;
    }

    /// <summary>
    /// Derives a name from a remote-side path. A path without remote separators is returned whole.
    /// A path that names the given item, ignoring surrounding separators, takes that item's Name.
    /// Anything else yields its last segment, so "/a/b/" gives "b".
    /// </summary>
    protected string GetItemName(FileItem item, string path)
    {
        if (path.IndexOfAny(SecondarySeparators) < 0)
            return path;

        if (item != null && item.Path.Trim(SecondarySeparators) == path.Trim(SecondarySeparators))
            return item.Name;

        return GetPathSegment(path, SecondarySeparators, PrimarySeparator, false);
    }

    /// <summary>
    /// If the path has a source separator and contains basePath, by first occurrence and ignoring
    /// case, with text after it, the path is treated as full and the rest after one separator
    /// character as relative: base "/a" and path "/a/b/c" give "b/c". Otherwise the path counts as
    /// relative and is joined to the base with source separators.
    /// </summary>
    protected void SplitPathAtBase(string basePath, string path, out string fullPath, out string relativePath)
    {
        if (path.IndexOfAny(SourceSeparators) >= 0)
        {
            int index = path.IndexOf(basePath, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && path.Length > index + basePath.Length)
            {
                fullPath = path;
                relativePath = fullPath.Substring(index + basePath.Length + 1);
                return;
            }
        }

        relativePath = path;
        fullPath = CombinePaths(basePath, relativePath, true);
    }

    /// <summary>
    /// The third PendingItem value is a path chain for items reached through links. A child of an
    /// item that has a chain extends it with its own name, a link child starts a chain with its own
    /// path, and any other child carries null.
    /// </summary>
    protected void QueueChildItem(PendingItem parent, FileItem child)
    {
        string linkPath = parent.Pattern;
        if (linkPath != null)
            linkPath = linkPath + sourceSeparator + child.Name;
        else if (child.IsLink)
            linkPath = child.Path;

        PendingItems.Add(new PendingItem(child, parent.PathFilter, linkPath));
    }

    /// <summary>
    /// Normalizes each request's base directory in place, looks it up on the source side without
    /// following links, and seeds PendingItems with it. A missing item throws through
    /// CreateNotFoundException. An item that is not a directory, file, link or allowed special item
    /// also throws, and requests queued before it stay queued.
    /// </summary>
    private void QueueRequestedItems(FileItem context)
    {
        foreach (RequestItem request in items)
        {
            LogMessage(StringLookup.GetString(49036), request.BaseDirectory);
            request.BaseDirectory = NormalizePath(request.BaseDirectory, true);
            LogMessage(StringLookup.GetString(49067), request.BaseDirectory);

            if (IsUpload && ExcludedItemPath != null && ExcludedItemPath.Equals(request.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(BuildSelfTransferMessage(request.BaseDirectory));

            FileItem item = FindItem(request.BaseDirectory, true, false, context);
            if (item == null)
                throw CreateNotFoundException(StringUtilities.Format(StringLookup.GetString(47181), new object[] { request.BaseDirectory }));

            if (item.IsDirectory || item.IsFile || item.IsLink || (AllowsSpecialItems && !IsUpload))
            {
                // A link request starts its chain with its own base path, in the same way that
                // QueueChildItem starts one for link children.
                PendingItems.Add(new PendingItem(item, request, item.IsLink ? request.BaseDirectory : null));
                continue;
            }

            throw CreateException(StringUtilities.Format(StringLookup.GetString(47209), new object[] { request.BaseDirectory }));
        }
    }

    /// <summary>
    /// Normalizes the batch target and requires it to be a directory when it exists. Whether a
    /// missing target throws is left to the direction's flag.
    /// </summary>
    private void CheckTargetPath()
    {
        LogMessage(StringLookup.GetString(47161), targetPath);
        targetPath = NormalizePath(targetPath, false);
        LogMessage(StringLookup.GetString(47320), targetPath);

        string trimmed = targetPath.TrimEnd(TargetSeparators);
        // A target made only of separators, or equal to the fixed string NormalizePath substitutes
        // for empty input, is accepted without a lookup.
        if (trimmed.Length == 0 || trimmed.Equals(StringLookup.GetString(18389), StringComparison.Ordinal))
            return;

        FileItem target = FindItem(targetPath, false, true);
        if (target == null)
        {
            if ((IsUpload && ThrowsOnMissingSource) || (!IsUpload && ThrowsOnMissingTarget))
                throw CreateException(StringUtilities.Format(StringLookup.GetString(47354), new object[] { targetPath }));
            return;
        }

        if (!target.IsDirectory)
            throw CreateException(StringUtilities.Format(StringLookup.GetString(47249), new object[] { targetPath }));
    }

    /// <summary>
    /// This method runs when a directory's target cannot be made. It walks back over the
    /// directory's contents, which sit just before it in ProcessedItems, and counts their files and
    /// bytes as processed so the totals still add up. It stops at the first item outside the
    /// directory's path.
    /// </summary>
    private void SkipDirectoryContents()
    {
        // processedIndex points at the directory itself when this runs, because
        // CreateTargetDirectory is handling the entry ProcessItems is on.
        string directoryPath = ProcessedItems[processedIndex].CurrentPath;
        LogMessage(StringLookup.GetString(47273), directoryPath);
        // Contents start with the directory's path and a separator, so a sibling such as "a.txt"
        // beside "a" is not taken for content.
        string contentsPrefix = directoryPath.TrimEnd(SourceSeparators) + sourceSeparator;

        // The contents sit at lower indices, so the walk goes down starting from the entry just
        // below the directory.
        processedIndex--;
        while (processedIndex >= 0)
        {
            PendingItem item = ProcessedItems[processedIndex];
            if (!StartsWithPath(item.CurrentPath, contentsPrefix))
                break;
            if (item.CurrentItem.IsFile)
            {
                State.FilesProcessed += 1;
                State.BytesProcessed += item.CurrentItem.Length;
            }
            processedIndex--;
        }
        // Steps back onto the last content entry, so ProcessItems' own decrement lands on the
        // first entry outside the directory and none of the contents are processed. Example: a
        // directory at 5 with contents at 3 and 4 stops the loop at 2; this line sets 3, and
        // ProcessItems goes on at 2.
        processedIndex++;
    }

    private bool StartsWithPath(string path, string basePath)
    {
        return path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the entry just below the cursor, which is the one ProcessItems handles next, or null
    /// when the cursor is at the bottom.
    /// </summary>
    protected PendingItem GetPreviousItem()
    {
        if (processedIndex == 0)
            return null;
        return ProcessedItems[processedIndex - 1];
    }

    /// <summary>
    /// Runs for listings instead of ProcessItems. Items marked virtual are fetched again by path
    /// through GetItem. An item that comes back null makes the whole listing throw, and every other
    /// entry takes the fetched or kept item.
    /// </summary>
    private void RefreshItems()
    {
        for (int i = 0; i < ProcessedItems.Count; i++)
        {
            FileItem item = ProcessedItems[i].CurrentItem;
            if (item.IsVirtual)
                item = GetItem(ProcessedItems[i].CurrentItem.Path, null);

            if (item == null)
            {
                string kind = ProcessedItems[i].CurrentItem.IsFile ? StringLookup.GetString(47418) : StringLookup.GetString(47364);
                throw CreateException(StringUtilities.Format(StringLookup.GetString(47437), new object[] { ProcessedItems[i].CurrentItem.Path, kind }));
            }

            ProcessedItems[i].ReplaceItem(item);
        }
    }

    /// <summary>
    /// Runs one whole batch in order: it records the settings, derives separators from the
    /// direction, queues and normalizes the requests, sets each request's target, builds the
    /// hierarchy, then transfers, deletes or refreshes by action, and finally reports completion.
    /// An unsupported action throws ArgumentException, but only after the hierarchy has been built.
    /// </summary>
    protected void StartBatch(TransferAction action, TransferItemCollection batchItems, string target, TransferMethod method, Phase phase, LinkProcessingMode links, ExistingFileMode existingFiles, FileItem context)
    {
        string description;
        if (batchItems.Count == 1)
            description = StringUtilities.Format(StringLookup.GetString(47708), new object[] { batchItems[0].BaseDirectory });
        else
            description = StringUtilities.Format(StringLookup.GetString(47702), new object[] { batchItems.Count });

        LogMessage(StringLookup.GetString(47413), action, description, target, method, phase, links, existingFiles);

        // A fresh state for each batch, so counters from an earlier run do not carry over; the
        // derived class's UserState is attached to it.
        State = new TransferState(action, false, false);
        State.UserState = UserState;
        items = batchItems;
        targetPath = target;
        transferMethod = method;
        transferPhase = phase;
        linkMode = links;
        existingFileMode = existingFiles;

        if (IsUpload)
        {
            sourceSeparator = CoreUtilities.PrimarySeparator;
            sourceAltSeparator = CoreUtilities.AltSeparator;
            targetSeparator = PrimarySeparator;
            targetAltSeparator = AlternateSeparator;
        }
        else
        {
            sourceSeparator = PrimarySeparator;
            sourceAltSeparator = AlternateSeparator;
            targetSeparator = CoreUtilities.PrimarySeparator;
            targetAltSeparator = CoreUtilities.AltSeparator;
        }

        // Equal primary and alternate separators collapse to a one-element set, so trims and
        // searches do not test the same character twice.
        if (sourceSeparator == sourceAltSeparator)
            SourceSeparators = new char[] { sourceSeparator };
        else
            SourceSeparators = new char[] { sourceSeparator, sourceAltSeparator };

        if (targetSeparator == targetAltSeparator)
            TargetSeparators = new char[] { targetSeparator };
        else
            TargetSeparators = new char[] { targetSeparator, targetAltSeparator };

        // Uploads validate their local sources before the remote target, and downloads check the
        // local target first. Both must finish before the loop below, which reads the normalized
        // targetPath and base directories.
        if (UsesRelativePaths)
        {
            if (IsUpload)
            {
                QueueRequestedItems(context);
                CheckTargetPath();
            }
            else
            {
                CheckTargetPath();
                QueueRequestedItems(context);
            }

            foreach (RequestItem request in items)
            {
                // With IsPartial set, the request's last segment becomes a subfolder of the target,
                // so a/b copied to t goes to t/b. Without it, the contents go straight into t.
                if (request.IsPartial)
                {
                    string name = GetPathSegment(request.BaseDirectory, SourceSeparators, targetSeparator, true);
                    // A segment that fails IsValidName is joined with a plain separator; a valid
                    // one goes through CombinePaths, which avoids a doubled separator.
                    if (!IsValidName(name))
                        request.TargetPath = targetPath + targetSeparator + name;
                    else
                        request.TargetPath = CombinePaths(targetPath, name, false);
                }
                else
                {
                    request.TargetPath = targetPath;
                }
            }
        }
        else
        {
            QueueRequestedItems(context);
        }

        OnBatchStarting();
        // BuildHierarchy must run before ProcessItems or RefreshItems, because it fills the
        // ProcessedItems list that both of them read.
        BuildHierarchy();

        switch (action)
        {
            case TransferAction.Uploading:
            case TransferAction.Downloading:
            case TransferAction.Deleting:
                ProcessItems();
                break;
            case TransferAction.Listing:
                RefreshItems();
                break;
            default:
                throw new ArgumentException(StringLookup.GetString(47690), StringLookup.GetString(16857));
        }

        OnBatchCompleted();
    }

    /// <summary>
    /// Expands the queued requests into ProcessedItems by a depth-first walk. An item is examined
    /// on its first visit, listed if it is a directory, and left on the stack; on the second visit,
    /// after all its children, a directory may be added after them. Totals for files are counted
    /// along the way by ProcessItem.
    /// </summary>
    private void BuildHierarchy()
    {
        if (PendingItems.Count == 0)
            return;

        State.SetCurrentItem(PendingItems[0].CurrentItem.WrappedItem, SelectNameForDownload(items[0].BaseDirectory, items[0].TargetPath), SelectNameForUpload(items[0].BaseDirectory, items[0].TargetPath));
        // The clone lets the finally block restore the current item and paths that the walk
        // overwrites.
        TransferState saved = State.Clone();
        OnStepChanged(TransferStep.HierarchyRetrieving);

        // Stays at the failed step unless the loop completes, so an exception or a cancellation is
        // reported as a failure.
        TransferStep step = TransferStep.HierarchyRetrievalFailed;
        try
        {
            while (PendingItems.Count > 0)
            {
                ThrowIfCancelled();
                PendingItem item = PendingItems[PendingItems.Count - 1];

                if (item.Visited)
                {
                    // second visit: the item's contents have been walked
                    if (item.CurrentItem.IsDirectory && !item.Skipped)
                    {
                        if (!item.ListingSkipped)
                        {
                            State.SetCurrentItem(item.CurrentItem.WrappedItem, SelectNameForDownload(item.CurrentPath, item.TargetPath), SelectNameForUpload(item.CurrentPath, item.TargetPath));
                            OnStepChanged(TransferStep.DirectoryListed);
                        }

                        // Decided only on the second visit, because ShouldProcessDirectory needs
                        // to know whether any contents were added while the directory was open.
                        if (ShouldProcessDirectory(item))
                            ProcessedItems.Add(item);
                    }
                    PendingItems.RemoveAt(PendingItems.Count - 1);
                    continue;
                }

                item.Visited = true;
                // Records where this item's contents will begin in ProcessedItems;
                // ShouldProcessDirectory compares it with the count to see whether any were added.
                item.ProcessedIndex = ProcessedItems.Count;
                if (UsesRelativePaths)
                    item.TargetPath = GetTargetPath(item);

                if (!item.CurrentItem.IsLink)
                {
                    // A directory that the request's filter does not traverse is not listed. It
                    // stays on the stack, and on its second visit it can still be kept as an empty
                    // directory.
                    if (!item.CurrentItem.IsFile && item.CurrentItem.IsDirectory && !item.Matches(SourceSeparators, ItemKind.TraversedDirectory))
                    {
                        item.ListingSkipped = true;
                        continue;
                    }
                }
                else if (!item.CurrentItem.IsFile)
                {
                    if (item.CurrentItem.IsDirectory)
                    {
                        // A link to a directory is dropped when it is neither traversed nor wanted
                        // as a directory. A link to anything else is dropped unless it matches as
                        // a file, as a traversed directory or as a wanted directory.
                        if (!item.Matches(SourceSeparators, ItemKind.TraversedDirectory) && !ShouldProcessDirectory(item))
                        {
                            item.Skipped = true;
                            continue;
                        }
                    }
                    else if (!item.Matches(SourceSeparators, ItemKind.File) && !item.Matches(SourceSeparators, ItemKind.TraversedDirectory) && !ShouldProcessDirectory(item))
                    {
                        item.Skipped = true;
                        continue;
                    }
                }

                // ProcessItem may push children above this item or clear Visited for a retry;
                // either way the item stays on the stack for a later pass.
                ProcessItem(item);
            }
            step = TransferStep.HierarchyRetrieved;
        }
        finally
        {
            State.SetCurrentItem(saved.CurrentItem, saved.RemotePath, saved.LocalPath);
            OnStepChanged(step);
        }
    }

    /// <summary>
    /// Decides whether a directory itself goes into ProcessedItems after its contents.
    /// </summary>
    private bool ShouldProcessDirectory(PendingItem item)
    {
        // The request's own base directory is kept only for partial requests, whose last segment
        // becomes a folder on the target.
        if (item.CurrentPath.Length <= item.PathFilter.BaseDirectory.Length)
            return item.PathFilter.IsPartial;

        if (IsDeleting)
            return item.Matches(SourceSeparators, ItemKind.Directory);

        // A count that moved since the first visit means at least one descendant was kept.
        bool hasChildren = item.ProcessedIndex != ProcessedItems.Count;

        // For listings without IncludeDirectories, a directory is kept only when it has kept
        // contents or empty directories are wanted, and it must also match the directory filter.
        if (!item.PathFilter.Options.IncludeDirectories && !IsUploadOrDownload)
        {
            if (hasChildren || item.PathFilter.Options.IncludeEmptyDirectories)
                return item.Matches(SourceSeparators, ItemKind.Directory);
            return false;
        }

        // Uploads, downloads and listings that include directories always keep a directory with
        // contents, so its target can be created before them.
        if (hasChildren)
            return true;

        if (item.PathFilter.Options.IncludeEmptyDirectories)
            return item.Matches(SourceSeparators, ItemKind.Directory);

        return false;
    }

    /// <summary>
    /// First-visit work for one pending item: it re-reads the source if required, handles links,
    /// lists directories by pushing their children, rejects unsupported kinds, and adds files with
    /// their sizes to ProcessedItems and the totals. Reactions from the handler come back as the
    /// Skipped, Visited and ListingSkipped flags that BuildHierarchy reads.
    /// </summary>
    private void ProcessItem(PendingItem item)
    {
        State.SetCurrentItem(item.CurrentItem.WrappedItem, SelectNameForDownload(item.CurrentPath, item.TargetPath), SelectNameForUpload(item.CurrentPath, item.TargetPath));

        BatchProblemReactions reaction;
        // On upload, or when RetriesMissingItems is set, the source is read again. A lookup that
        // returns null is turned into a TransferException so it shares the missing-item report.
        if (IsUpload || RetriesMissingItems)
        {
            try
            {
                FileItem current = FindItem(item.CurrentPath, true, false, item.CurrentItem);
                if (current == null)
                    throw new TransferException((string)null, (Exception)null);

                item.ReplaceItem(current);
                State.SetCurrentItem(current.WrappedItem, State.RemotePath, State.LocalPath);
            }
            catch (TransferException error)
            {
                string kind = item.CurrentItem.IsLink ? StringLookup.GetString(47726) : item.CurrentItem.IsDirectory ? StringLookup.GetString(47364) : StringLookup.GetString(47418);
                string message = StringUtilities.Format(StringLookup.GetString(47437), new object[] { item.CurrentPath, kind });
                TransferProblemType problemType = item.CurrentItem.IsLink ? MissingLinkProblem : item.CurrentItem.IsDirectory ? MissingDirectoryProblem : MissingFileProblem;

                // Skip marks the item so its second visit adds nothing. Retry clears Visited, so
                // the next pass treats it as new and comes back here.
                ReportProblem(error.InnerException, message, problemType, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.SkipRetry, out reaction);
                if (reaction == BatchProblemReactions.Skip)
                    item.Skipped = true;
                if (reaction == BatchProblemReactions.Retry)
                    item.Visited = false;
                return;
            }
        }

        if (item.CurrentItem.IsLink)
        {
            HandleLink(item, BatchProblemReactions.SkipRetryFollowLink, out reaction);
            if (reaction == BatchProblemReactions.Skip)
            {
                item.Skipped = true;
                return;
            }
            if (reaction == BatchProblemReactions.Retry)
            {
                item.Visited = false;
                return;
            }
            // A followed link that turns out to be a directory outside the traversal filter is not
            // listed, just as a plain directory would not be.
            if (item.CurrentItem.IsDirectory && !item.Matches(SourceSeparators, ItemKind.TraversedDirectory))
            {
                item.ListingSkipped = true;
                return;
            }
        }

        if (item.CurrentItem.IsDirectory)
        {
            if (item.PathFilter.Options.Flatten)
            {
                // Flattened requests send every directory to the request's target, and State's
                // paths are refreshed to match.
                item.TargetPath = item.PathFilter.TargetPath;
                State.SetCurrentItem(State.CurrentItem, SelectNameForDownload(item.CurrentPath, item.TargetPath), SelectNameForUpload(item.CurrentPath, item.TargetPath));
            }

            // When deleting, a link that resolves to a directory is counted as one file and is not
            // listed, so what it points to is not queued.
            if (IsDeleting && item.CurrentItem.IsLink)
            {
                State.FilesTotal += 1;
                return;
            }

            bool listed = false;
            // Count taken before listing, so that children queued before a failure can be removed
            // again.
            int pendingCount = PendingItems.Count;
            try
            {
                try
                {
                    LogMessage(StringLookup.GetString(47721), item.CurrentPath);
                    OnStepChanged(TransferStep.DirectoryListing);
                    if (IsUpload)
                        ListLocalDirectory(item, true);
                    else
                        CountEntries(item, true);
                    listed = true;
                }
                catch (TransferException error)
                {
                    ReportProblem(error.InnerException, error.Message, TransferProblemType.CannotReadFromDirectory, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.SkipRetry, out reaction);

                    // drop children queued before the failure
                    if (pendingCount != PendingItems.Count)
                        PendingItems.RemoveRange(pendingCount, PendingItems.Count - pendingCount);

                    if (reaction == BatchProblemReactions.Retry)
                        item.Visited = false;
                    else
                        OnStepChanged(TransferStep.DirectoryListingFailed);
                }
            }
            finally
            {
                // listed stays false whenever listing did not finish, including retries and
                // exceptions that escape. The aborted step is therefore reported each time, after
                // the failed step when the failure was skipped.
                if (!listed)
                    OnStepChanged(TransferStep.DirectoryListingAborted);
            }
            return;
        }

        // Without special-item support, and always on upload, an item that is neither file nor
        // directory is reported with Fail as the default and only Skip allowed. It is never added
        // to ProcessedItems, whatever the reaction.
        if (!item.CurrentItem.IsFile && (!AllowsSpecialItems || IsUpload))
        {
            Exception problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(47826), new object[] { item.CurrentPath }), null, TransferProblemType.NotFileOrDirectory);
            BatchProblemReactions ignored;
            ResolveProblem(problem, TransferProblemType.NotFileOrDirectory, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.Fail, BatchProblemReactions.Skip, out ignored);
            return;
        }

        // A file that is the request's own base item throws unless the request is recursive.
        if (item.CurrentPath.Length <= item.PathFilter.BaseDirectory.Length && !item.PathFilter.IsRecursive)
            throw CreateException(StringUtilities.Format(StringLookup.GetString(47618), new object[] { item.CurrentPath }));

        // Only files and accepted special items count toward the totals here; directories add
        // their files through their contents.
        ProcessedItems.Add(item);
        State.BytesTotal += item.CurrentItem.Length;
        State.FilesTotal += 1;
    }

    /// <summary>
    /// Asks how to treat a link, with the link mode as the default, and on FollowLink checks for a
    /// loop, resolves the target and swaps it into the pending item. The out reaction tells
    /// ProcessItem whether to skip, retry or go on. A followed file or special item that fails the
    /// file filter is turned into Skip.
    /// </summary>
    private void HandleLink(PendingItem item, BatchProblemReactions allowed, out BatchProblemReactions reaction)
    {
        LogMessage(StringLookup.GetString(47856), item.CurrentPath);

        BatchProblemReactions defaultReaction = GetLinkReaction(linkMode);
        // A download engine that cannot resolve links may not offer FollowLink, so a Follow mode
        // becomes a Fail default.
        if (IsDownload && !CanResolveLinks)
        {
            allowed &= ~BatchProblemReactions.FollowLink;
            if (defaultReaction == BatchProblemReactions.FollowLink)
                defaultReaction = BatchProblemReactions.Fail;
        }

        Exception problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(47768), new object[] { item.CurrentPath }), null, TransferProblemType.LinkDetected);
        ResolveProblem(problem, TransferProblemType.LinkDetected, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), defaultReaction, allowed, out reaction);
        if (reaction != BatchProblemReactions.FollowLink)
            return;

        // The chain is closed off; if MatchesLastSegment reports a hit, a loop problem is raised
        // with Fail as the default, and only FollowLink goes on.
        item.TerminatePattern(SourceSeparators);
        if (item.MatchesLastSegment(SourceSeparators))
        {
            ReportLoop(item, allowed, out reaction);
            if (reaction != BatchProblemReactions.FollowLink)
                return;
        }

        FileItem target = item.CurrentItem;
        // Remote links are resolved only when the engine can do it and the item has no kind yet;
        // on upload the local item is used as it stands.
        if (!IsUpload && CanResolveLinks && !target.IsFile && !target.IsDirectory)
        {
            try
            {
                target = ResolveItem(item.CurrentPath, true, target);
            }
            catch (TransferException error)
            {
                if (IsDeleting)
                {
                    // A link that cannot be resolved during deletion becomes a zero-length file
                    // item at the same path and name, so it is counted and deleted as a file.
                    target = new FileItem(ItemFactory.CreateFile(target.Path, target.Name, 0L), target.Name, target.Path);
                }
                else
                {
                    string message = StringUtilities.Format(StringLookup.GetString(47745), new object[] { item.CurrentPath, error.Message });
                    // The reaction is limited to Skip and Retry, as far as the caller allows them,
                    // because following has already failed.
                    ReportProblem(error.InnerException, message, TransferProblemType.CannotResolveLink, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), allowed & BatchProblemReactions.SkipRetry, out reaction);
                    return;
                }
            }
        }

        // The resolved item remembers the link it came from and replaces it in the pending item,
        // so later steps see the target's kind and length.
        target.LinkTarget = item.CurrentItem.WrappedItem;
        item.ReplaceItem(target);
        State.SetCurrentItem(target.WrappedItem, State.RemotePath, State.LocalPath);

        // A directory returns with FollowLink, so ProcessItem goes on to list it.
        if (target.IsDirectory)
        {
            LogMessage(StringLookup.GetString(47776), item.CurrentPath);
            return;
        }

        if (target.IsFile)
        {
            LogMessage(StringLookup.GetString(47941), item.CurrentPath);
            // A linked file that does not pass the file filter is skipped as if the handler had
            // chosen Skip.
            if (!item.Matches(SourceSeparators, ItemKind.File))
                reaction = BatchProblemReactions.Skip;
            return;
        }

        if (AllowsSpecialItems && !IsUpload)
        {
            LogMessage(StringLookup.GetString(47983), item.CurrentPath);
            if (!item.Matches(SourceSeparators, ItemKind.File))
                reaction = BatchProblemReactions.Skip;
            return;
        }

        if (target.IsLink)
            LogMessage(StringLookup.GetString(47928), item.CurrentPath);
        else
            LogMessage(StringLookup.GetString(48081), item.CurrentPath);

        // A link that leads to another link, or to nothing usable, becomes a NotFileOrDirectory
        // problem with Fail as the default and at most Skip and Retry allowed.
        problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(48104), new object[] { item.CurrentPath }), null, TransferProblemType.NotFileOrDirectory);
        ResolveProblem(problem, TransferProblemType.NotFileOrDirectory, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.Fail, allowed & BatchProblemReactions.SkipRetry, out reaction);
    }

    /// <summary>
    /// Works through ProcessedItems from the end, so every directory comes before its contents.
    /// Directories are created, and files transferred or deleted. Directories to be removed are
    /// held back until the walk leaves them, then removed innermost first.
    /// </summary>
    private void ProcessItems()
    {
        LogMessage(StringLookup.GetString(48049), IsDeleting ? StringLookup.GetString(33869) : StringLookup.GetString(33882));

        TransferState saved = State.Clone();
        try
        {
            // directories waiting until all their contents are done
            List<PendingItem> directories = new List<PendingItem>();

            processedIndex = ProcessedItems.Count - 1;
            while (processedIndex >= 0)
            {
                ThrowIfCancelled();
                PendingItem item = ProcessedItems[processedIndex];

                // Every waiting directory that the current item is not under is finished,
                // innermost first. The backward order guarantees its contents have all been
                // handled by then.
                for (int i = directories.Count - 1; i >= 0; i--)
                {
                    if (StartsWithPath(item.CurrentPath, directories[i].CurrentPath))
                        break;

                    DeleteItem(directories[i]);
                    directories.RemoveAt(i);
                }

                bool success = true;
                if (item.CurrentItem.IsDirectory)
                {
                    EnterDirectory(item);
                    // Deletions have no target to create, and flattened requests create no target
                    // directories.
                    if (!IsDeleting && !item.PathFilter.Options.Flatten)
                        success = CreateTargetDirectory(item);

                    // Deleting always removes a directory after its contents. A move removes a
                    // source directory only in a tree move whose target directory was made or
                    // already existed.
                    if (IsDeleting || (success && IsMoveOfTree))
                        directories.Add(item);
                }
                else
                {
                    if (!IsDeleting)
                        success = TransferFile(item);

                    // A move deletes the source file only after a transfer that succeeded.
                    if (IsDeleting || (success && IsMoveOperation))
                        DeleteItem(item);
                }

                processedIndex--;
            }

            // Directories still waiting at the end, such as request roots, are removed innermost
            // first.
            for (int i = directories.Count - 1; i >= 0; i--)
                DeleteItem(directories[i]);
        }
        finally
        {
            // Restores the current item and paths the walk overwrote, even when an exception
            // escapes.
            State.SetCurrentItem(saved.CurrentItem, saved.RemotePath, saved.LocalPath);
        }
    }

    /// <summary>
    /// Points State at a directory with its local and remote paths before the directory is created
    /// or queued, and reports the processing step.
    /// </summary>
    private void EnterDirectory(PendingItem item)
    {
        string sourcePath = item.CurrentPath;
        string itemTargetPath = item.TargetPath;
        string localPath = SelectNameForUpload(sourcePath, itemTargetPath);
        string remotePath = SelectNameForDownload(sourcePath, itemTargetPath);

        State.SetCurrentItem(item.CurrentItem.WrappedItem, remotePath, localPath);
        OnStepChanged(TransferStep.DirectoryProcessing);
    }

    /// <summary>
    /// Makes the target directory for a source directory and loops on Retry and Rename. An existing
    /// directory counts as success and no step is reported. An existing file becomes a FileExists
    /// problem reported as CannotCreateDirectory. Skipping, at the name check or after a failure,
    /// also skips the directory's contents and returns false.
    /// </summary>
    private bool CreateTargetDirectory(PendingItem item)
    {
        bool reportStep = true;
        TransferStep step = TransferStep.DirectoryFailed;
        try
        {
            // CheckName may rename State's target path, or set the skipped step, which is checked
            // just below.
            CheckName(false, item, ref step);
            if (step == TransferStep.DirectorySkipped)
            {
                SkipDirectoryContents();
                return false;
            }

            while (true)
            {
                ThrowIfCancelled();
                try
                {
                    FileItem existing;
                    try
                    {
                        // Lookup errors are rethrown with a message that names the target, so the
                        // catch below reports them like creation failures.
                        existing = FindItem(State.TargetPath, false, true);
                    }
                    catch (TransferException error)
                    {
                        throw new TransferException(StringUtilities.Format(StringLookup.GetString(33860), new object[] { State.TargetPath }), error.InnerException);
                    }

                    if (existing == null)
                    {
                        if (IsUpload)
                            CreateRemoteDirectory(State.RemotePath);
                        else
                            CreateLocalDirectory(State.LocalPath);
                        step = TransferStep.DirectoryCreated;
                    }
                    else if (existing.IsDirectory)
                    {
                        reportStep = false;
                    }
                    else
                    {
                        Exception problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(33808), new object[] { State.TargetPath }), null, TransferProblemType.FileExists);
                        string message = StringUtilities.Format(StringLookup.GetString(33843), new object[] { State.TargetPath });
                        throw new TransferException(message, problem);
                    }
                    return true;
                }
                catch (TransferException error)
                {
                    BatchProblemReactions reaction;
                    ProblemReport report = ReportProblem(error.InnerException, error.Message, TransferProblemType.CannotCreateDirectory, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.SkipRetryRename, out reaction);

                    if (reaction == BatchProblemReactions.Retry)
                        continue;

                    if (reaction == BatchProblemReactions.Rename)
                    {
                        // Rename swaps only the last segment of the target path, then loops to
                        // test the new name.
                        string newPath = ReplaceName(State.TargetPath, TargetSeparators, report.NewName);
                        if (IsUpload)
                            State.RemotePath = newPath;
                        else
                            State.LocalPath = newPath;
                        continue;
                    }

                    step = TransferStep.DirectorySkipped;
                    SkipDirectoryContents();
                    return false;
                }
            }
        }
        finally
        {
            // An existing directory reports no step, so no creation event is raised for it.
            if (reportStep)
                OnStepChanged(step);
        }
    }

    /// <summary>
    /// Transfers one file. It checks the name, re-reads the source when required, then looks at the
    /// target until the handler settles what to do with an existing one, and finally copies the
    /// contents. Returns true only for a completed transfer, which ProcessItems needs before
    /// deleting the source in a move.
    /// </summary>
    private bool TransferFile(PendingItem item)
    {
        bool append = false;
        bool resume = false;
        bool overwrite = false;

        State.SetCurrentItem(item.CurrentItem.WrappedItem, SelectNameForDownload(item.CurrentPath, item.TargetPath), SelectNameForUpload(item.CurrentPath, item.TargetPath));
        LogMessage(StringLookup.GetString(33951), item.CurrentPath);
        OnStepChanged(TransferStep.FileProcessing);

        TransferStep step = TransferStep.FileFailed;
        try
        {
            // An invalid name may end the file here as skipped, or rename State's target path
            // before the lookups below.
            CheckName(true, item, ref step);
            if (step == TransferStep.FileSkipped)
                return false;

            BatchProblemReactions reaction;

            FileItem source;
            while (true)
            {
                ThrowIfCancelled();
                // Without re-reading, downloads trust the item found during traversal.
                if (!IsUpload && !RetriesMissingItems)
                {
                    source = item.CurrentItem;
                    break;
                }

                try
                {
                    source = FindItem(item.CurrentPath, true, true, item.CurrentItem);
                    if (source == null)
                        throw new TransferException((string)null, (Exception)null);

                    if (source.IsDirectory)
                        throw CreateProblem(StringLookup.GetString(33978), null, TransferProblemType.CannotFindFile);

                    // The byte total follows the source's current size: listed at 100 bytes and
                    // now 150 adds 50.
                    if (source.Length != item.CurrentItem.Length)
                        State.BytesTotal += source.Length - item.CurrentItem.Length;

                    item.ReplaceItem(source);
                    State.SetCurrentItem(source.WrappedItem, State.RemotePath, State.LocalPath);
                    break;
                }
                catch (TransferException error)
                {
                    string message;
                    // A null inner exception means the file was not found rather than the lookup
                    // failing, and selects the other message.
                    if (error.InnerException == null)
                        message = StringUtilities.Format(StringLookup.GetString(34128), new object[] { item.CurrentPath });
                    else
                        message = StringUtilities.Format(StringLookup.GetString(34054), new object[] { item.CurrentPath });

                    ReportProblem(error.InnerException, message, TransferProblemType.CannotFindFile, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.SkipRetry, out reaction);
                    if (reaction == BatchProblemReactions.Retry)
                        continue;

                    step = TransferStep.FileSkipped;
                    return false;
                }
            }

            FileItem target;
            FileItem remoteItem;
            FileItem localItem;
            while (true)
            {
                ThrowIfCancelled();
                LogMessage(StringLookup.GetString(34258), State.TargetPath);

                try
                {
                    target = FindItem(State.TargetPath, false, true);
                }
                catch (TransferException error)
                {
                    string message = StringUtilities.Format(StringLookup.GetString(33860), new object[] { State.TargetPath });
                    ReportProblem(error.InnerException, message, TransferProblemType.CannotTransferFile, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.SkipRetry, out reaction);
                    if (reaction == BatchProblemReactions.Retry)
                        continue;

                    step = TransferStep.FileSkipped;
                    return false;
                }

                localItem = SelectItemForUpload(source, target);
                remoteItem = SelectItemForDownload(source, target);
                // No target means a plain transfer with all three flags false.
                if (target == null)
                    break;

                // the target exists - ask what to do
                string kind = target.IsDirectory ? StringLookup.GetString(34227) : StringLookup.GetString(34232);
                Exception problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(34279), new object[] { State.TargetPath, kind }), null, TransferProblemType.FileExists);

                bool targetIsFile = target.IsFile;
                // Resume is offered only when the existing file is shorter than the source: a
                // 1000-byte source over a 400-byte file resumes from byte 400.
                bool canResume = targetIsFile && source.Length > target.Length;

                BatchProblemReactions allowed = BatchProblemReactions.SkipRetryRename;
                if (canResume)
                    allowed |= BatchProblemReactions.Resume;
                if (target.IsFile)
                    allowed |= BatchProblemReactions.Append | BatchProblemReactions.Overwrite | BatchProblemReactions.OverwriteIfOlder | BatchProblemReactions.OverwriteIfDifferentSize | BatchProblemReactions.OverwriteIfDifferentChecksum;

                BatchProblemReactions defaultReaction = GetDefaultReaction(existingFileMode, targetIsFile, canResume);
                // A default that this case does not allow, such as Overwrite over a directory,
                // falls back to Fail.
                if ((allowed & defaultReaction) == 0)
                    defaultReaction = BatchProblemReactions.Fail;

                ProblemReport report = ResolveProblem(problem, TransferProblemType.FileExists, remoteItem, localItem, defaultReaction, allowed, out reaction);

                bool decided = false;
                // Loops again only when a checksum comparison fails and the handler is asked a
                // second time; every other reaction decides or returns on its first pass.
                while (!decided)
                {
                    switch (reaction)
                    {
                        case BatchProblemReactions.Skip:
                            step = TransferStep.FileSkipped;
                            return false;

                        case BatchProblemReactions.Append:
                            append = true;
                            decided = true;
                            break;

                        case BatchProblemReactions.Overwrite:
                            overwrite = true;
                            decided = true;
                            break;

                        case BatchProblemReactions.OverwriteIfOlder:
                            int? comparison = CoreUtilities.CompareDateTimesWithPrecision(source.LastWriteTime, target.LastWriteTime, TimeToleranceOption);
                            // A null comparison means the times could not be compared, and the
                            // file is overwritten. A source that is no newer than the target,
                            // within the tolerance, is skipped.
                            if (comparison.HasValue && comparison.Value <= 0)
                            {
                                step = TransferStep.FileSkipped;
                                return false;
                            }
                            overwrite = true;
                            decided = true;
                            break;

                        case BatchProblemReactions.OverwriteIfDifferentSize:
                            if (source.Length == target.Length)
                            {
                                step = TransferStep.FileSkipped;
                                return false;
                            }
                            overwrite = true;
                            decided = true;
                            break;

                        case BatchProblemReactions.Rename:
                        case BatchProblemReactions.Retry:
                            decided = true;
                            break;

                        case BatchProblemReactions.Resume:
                            resume = true;
                            decided = true;
                            break;

                        case BatchProblemReactions.OverwriteIfDifferentChecksum:
                            try
                            {
                                // Checksums are compared only for equal lengths; different lengths
                                // overwrite without computing them. The base CompareChecksums
                                // throws NotSupportedException, which this catch does not handle.
                                if (source.Length == target.Length && CompareChecksums(localItem, remoteItem))
                                {
                                    step = TransferStep.FileSkipped;
                                    return false;
                                }
                                overwrite = true;
                                decided = true;
                            }
                            catch (TransferException error)
                            {
                                // The FileExists problem stands in when the failure has no inner
                                // exception, and the new reaction goes back through the switch.
                                ReportProblem(error.InnerException ?? problem, error.Message, TransferProblemType.CannotCalculateChecksum, remoteItem, localItem, allowed, out reaction);
                            }
                            break;

                        default:
                            throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34217), new object[] { reaction }));
                    }
                }

                // Rename changes only the last segment of the target path, then loops to look the
                // new name up.
                if (reaction == BatchProblemReactions.Rename)
                {
                    string newPath = ReplaceName(State.TargetPath, TargetSeparators, report.NewName);
                    if (IsUpload)
                        State.RemotePath = newPath;
                    else
                        State.LocalPath = newPath;
                    continue;
                }

                if (reaction == BatchProblemReactions.Retry)
                    continue;

                break;
            }

            step = TransferContents(item.CurrentPath, State.TargetPath, source, target, remoteItem, localItem, append, resume, overwrite);
        }
        finally
        {
            // Runs however the file ended, so the processed counters also advance for skipped and
            // failed files, using the length of the item as last read.
            State.BytesProcessed += item.CurrentItem.Length;
            State.FilesProcessed += 1;
            if (step == TransferStep.FileTransferred)
                State.FilesTransferred += 1;
            OnStepChanged(step);
        }

        return step == TransferStep.FileTransferred;
    }

    /// <summary>
    /// Copies one file in the chosen mode. Append reads the source from its start and writes at the
    /// target's end. Resume reads and writes from the target's length. Otherwise the overwrite flag
    /// is passed through. Example: a 1000-byte source over a 400-byte file uses offsets 400 and 400
    /// for resume, and 0 and 400 for append.
    /// </summary>
    private TransferStep TransferContents(string sourcePath, string destinationPath, FileItem source, FileItem target, FileItem remoteItem, FileItem localItem, bool append, bool resume, bool overwrite)
    {
        LogMessage(StringLookup.GetString(34369), sourcePath, destinationPath);
        OnStepChanged(TransferStep.TransferringFile);

        while (true)
        {
            ThrowIfCancelled();
            try
            {
                if (append)
                {
                    if (IsUpload)
                        UploadFile(source, target, sourcePath, destinationPath, 0L, target.Length);
                    else
                        DownloadFile(source, target, sourcePath, destinationPath, 0L, target.Length);
                }
                else if (resume)
                {
                    if (IsUpload)
                        UploadFile(source, target, sourcePath, destinationPath, target.Length, target.Length);
                    else
                        DownloadFile(source, target, sourcePath, destinationPath, target.Length, target.Length);
                }
                else if (IsUpload)
                {
                    UploadFile(source, target, sourcePath, destinationPath, overwrite);
                }
                else
                {
                    DownloadFile(source, target, sourcePath, destinationPath, overwrite);
                }

                // Attributes are copied only after the contents arrive; a failure here is reported
                // like a transfer failure.
                if (AttributeFlagsOption != default(Options))
                {
                    if (IsUpload)
                        PreserveRemoteAttributes(destinationPath, source);
                    else
                        ApplyLocalAttributes(destinationPath, source);
                }

                return TransferStep.FileTransferred;
            }
            catch (TransferException error)
            {
                BatchProblemReactions reaction;
                ReportProblem(error.InnerException, error.Message, TransferProblemType.CannotTransferFile, remoteItem, localItem, BatchProblemReactions.SkipRetry, out reaction);
                // Retry repeats the whole call in the same mode.
                if (reaction == BatchProblemReactions.Retry)
                    continue;

                return TransferStep.FileSkipped;
            }
        }
    }

    private FileItem FindItem(string path, bool isSource, bool resolveLinks)
    {
        return FindItem(path, isSource, resolveLinks, null);
    }

    /// <summary>
    /// Local-side paths go to GetLocalItem, which returns null for a missing item. Remote paths
    /// made only of separators, or equal to the fixed lookup string, are built from the path with
    /// no lookup. Other remote paths go to ResolveItem when links should and can be resolved,
    /// otherwise to GetItem, both given the known item.
    /// </summary>
    private FileItem FindItem(string path, bool isSource, bool resolveLinks, FileItem original)
    {
        if (IsUpload == isSource)
            return GetLocalItem(path);

        string trimmed = path.TrimEnd(SecondarySeparators);
        if (trimmed.Length == 0)
            return FileItem.CreateFromPath(path);

        if (trimmed.Equals(StringLookup.GetString(18389), StringComparison.Ordinal))
            return FileItem.CreateFromPath(path);

        if (resolveLinks && CanResolveLinks)
            return ResolveItem(path, false, original);

        return GetItem(path, original);
    }

    /// <summary>
    /// Removes a source item, either after its transfer in a move or as the work itself when
    /// deleting. A moved directory is removed only if it has no entries left. When deleting with
    /// RetriesMissingItems, the item is read again first and the byte total adjusted to it.
    /// Counters change only when deleting, and no step is reported when a directory is kept.
    /// </summary>
    private void DeleteItem(PendingItem item)
    {
        bool delete = true;
        string path = item.CurrentPath;
        string localPath = SelectNameForUpload(path, null);
        string remotePath = SelectNameForDownload(path, null);

        State.SetCurrentItem(item.CurrentItem.WrappedItem, remotePath, localPath);
        LogMessage(StringLookup.GetString(34331), path);

        if (IsDeleting && item.CurrentItem.IsFile)
            OnStepChanged(TransferStep.FileProcessing);

        TransferStep step = item.CurrentItem.IsFile ? TransferStep.FileFailed : TransferStep.DirectoryFailed;
        try
        {
            if (IsDeleting)
            {
                while (true)
                {
                    ThrowIfCancelled();
                    if (!RetriesMissingItems)
                        break;

                    try
                    {
                        FileItem current = FindItem(path, true, true, item.CurrentItem);
                        if (current == null)
                            throw new TransferException((string)null, (Exception)null);

                        // keep the byte total in line with the item as it is now
                        if (item.CurrentItem.IsFile == current.IsFile)
                        {
                            if (current.IsFile && current.Length != item.CurrentItem.Length)
                                State.BytesTotal += current.Length - item.CurrentItem.Length;
                        }
                        else if (current.IsFile)
                        {
                            State.BytesTotal += current.Length;
                        }
                        else
                        {
                            State.BytesTotal -= item.CurrentItem.Length;
                        }

                        item.ReplaceItem(current);
                        State.SetCurrentItem(current.WrappedItem, remotePath, null);
                        break;
                    }
                    catch (TransferException error)
                    {
                        string kind = item.CurrentItem.IsFile ? StringLookup.GetString(47418) : StringLookup.GetString(47364);
                        string message;
                        if (error.InnerException == null)
                            message = StringUtilities.Format(StringLookup.GetString(47437), new object[] { path, kind });
                        else
                            message = StringUtilities.Format(StringLookup.GetString(34308), new object[] { path, kind });

                        BatchProblemReactions reaction;
                        ReportProblem(error.InnerException, message, item.CurrentItem.IsFile ? MissingFileProblem : MissingDirectoryProblem, item.CurrentItem, null, BatchProblemReactions.SkipRetry, out reaction);
                        if (reaction == BatchProblemReactions.Retry)
                            continue;
                        // Returning here leaves the initial failed step for the finally block to
                        // report.
                        return;
                    }
                }
            }
            else if (item.CurrentItem.IsDirectory)
            {
                // a moved directory goes away only when it is empty
                if (IsUpload)
                    delete = ListLocalDirectory(item, false) == 0;
                else
                    delete = CountEntries(item, false) == 0;
            }

            if (delete)
                step = DeleteSourceItem(path, item.CurrentItem);
        }
        finally
        {
            // For deletes, links count as files. A link that was not a file gets DirectoryDeleted
            // from DeleteSourceItem, which is still counted as one transferred file.
            if (IsDeleting && (item.CurrentItem.IsFile || item.CurrentItem.IsLink))
            {
                State.FilesProcessed += 1;
                if (item.CurrentItem.IsFile)
                    State.BytesProcessed += item.CurrentItem.Length;
                if (step == TransferStep.FileDeleted)
                    State.FilesTransferred += 1;
                if (step == TransferStep.DirectoryDeleted && item.CurrentItem.IsLink)
                    State.FilesTransferred += 1;
            }

            if (delete)
                OnStepChanged(step);
        }
    }

    /// <summary>
    /// On upload the local source is deleted; otherwise the item and path are passed to CreateLink.
    /// Failures are reported with Skip and Retry allowed, and the step returned depends on whether
    /// the item is a file.
    /// </summary>
    private TransferStep DeleteSourceItem(string path, FileItem item)
    {
        while (true)
        {
            ThrowIfCancelled();
            try
            {
                if (IsUpload)
                    DeleteLocalItem(item);
                else
                    CreateLink(item, path);

                return item.IsFile ? TransferStep.FileDeleted : TransferStep.DirectoryDeleted;
            }
            catch (TransferException error)
            {
                BatchProblemReactions reaction;
                ReportProblem(error.InnerException, error.Message, item.IsFile ? DeleteFileProblem : DeleteDirectoryProblem, item, null, BatchProblemReactions.SkipRetry, out reaction);
                if (reaction == BatchProblemReactions.Retry)
                    continue;

                return item.IsFile ? TransferStep.FileSkipped : TransferStep.DirectorySkipped;
            }
        }
    }

    /// <summary>
    /// Raises the loop problem for a followed link with Fail as the default; only FollowLink lets
    /// HandleLink go on.
    /// </summary>
    private void ReportLoop(PendingItem item, BatchProblemReactions allowed, out BatchProblemReactions reaction)
    {
        Exception problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(34513), new object[] { item.CurrentPath }), null, TransferProblemType.InfiniteLoopDetected);
        ResolveProblem(problem, TransferProblemType.InfiniteLoopDetected, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.Fail, allowed, out reaction);
    }

    /// <summary>
    /// Accepts a valid name and returns. Otherwise it raises an invalid-name problem with Fail as
    /// the default and only Skip or Rename allowed. Skip sets the file or directory skipped step
    /// for the caller to test, and Rename rewrites State's target path.
    /// </summary>
    private void CheckName(bool isFile, PendingItem item, ref TransferStep step)
    {
        string name = item.CurrentItem.Name;
        if (IsValidName(name))
            return;

        TransferProblemType problemType = isFile ? InvalidFileNameProblem : InvalidDirectoryNameProblem;

        Exception problem;
        if (isFile)
            problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(34536), new object[] { name }), null, problemType);
        else
            problem = CreateProblem(StringUtilities.Format(StringLookup.GetString(34484), new object[] { name }), null, problemType);

        BatchProblemReactions reaction;
        ProblemReport report = ResolveProblem(problem, problemType, SelectItemForDownload(item.CurrentItem, null), SelectItemForUpload(item.CurrentItem, null), BatchProblemReactions.Fail, BatchProblemReactions.SkipRename, out reaction);

        if (reaction == BatchProblemReactions.Skip)
        {
            step = isFile ? TransferStep.FileSkipped : TransferStep.DirectorySkipped;
            return;
        }

        if (reaction == BatchProblemReactions.Rename)
        {
            // The target path must end with the item's name: that many characters are cut off and
            // the new name appended, so "/t/x1" with name "x1" and new name "x2" gives "/t/x2".
            string newPath = State.TargetPath.Remove(State.TargetPath.Length - name.Length, name.Length) + report.NewName;
            if (IsUpload)
                State.RemotePath = newPath;
            else
                State.LocalPath = newPath;
        }
    }

    /// <summary>
    /// Without a handler the problem is thrown at once; with one, it is resolved with Fail as the
    /// default.
    /// </summary>
    protected ProblemReport ReportProblem(Exception error, string message, TransferProblemType problemType, FileItem remoteItem, FileItem localItem, BatchProblemReactions allowed, out BatchProblemReactions reaction)
    {
        Exception problem = CreateProblem(message, error, problemType);
        if (!HasProblemHandler())
            throw problem;

        return ResolveProblem(problem, problemType, remoteItem, localItem, BatchProblemReactions.Fail, allowed, out reaction);
    }

    /// <summary>
    /// Puts the problem to the handler through OnProblem and returns the report, with the checked
    /// reaction in the out parameter. Cancel, Fail and any reaction outside the allowed set throw,
    /// so callers only ever receive allowed reactions.
    /// </summary>
    protected ProblemReport ResolveProblem(Exception error, TransferProblemType problemType, FileItem remoteItem, FileItem localItem, BatchProblemReactions defaultReaction, BatchProblemReactions allowed, out BatchProblemReactions reaction)
    {
        // A non-null result from WrapException is thrown before any handler sees the problem.
        Exception wrapped = WrapException(error);
        if (wrapped != null)
            throw wrapped;

        // The fixed extra reactions are merged in, so both the set the handler sees and the check
        // below include them.
        allowed |= AlwaysAllowedReactions;

        // The first item is the target side's: the remote item on upload and the local one
        // otherwise. A local item must wrap a LocalItem for the cast to succeed.
        ProblemReport report = new ProblemReport(
            IsUpload ? remoteItem : localItem,
            error,
            State.Action,
            problemType,
            State.LocalPath,
            localItem == null ? null : (LocalItem)localItem.WrappedItem,
            State.RemotePath,
            remoteItem == null ? null : remoteItem.WrappedItem,
            defaultReaction,
            allowed,
            IsUpload ? InvalidCharacters : DefaultInvalidCharacters,
            new Priority?(ItemOptionsDefault),
            State.UserState);

        OnProblem(report, remoteItem, localItem);

        switch (report.Reaction)
        {
            case BatchProblemReactions.Skip:
            case BatchProblemReactions.Append:
            case BatchProblemReactions.Overwrite:
            case BatchProblemReactions.OverwriteIfOlder:
            case BatchProblemReactions.OverwriteIfDifferentSize:
            case BatchProblemReactions.Retry:
            case BatchProblemReactions.FollowLink:
            case BatchProblemReactions.Resume:
            case BatchProblemReactions.OverwriteIfDifferentChecksum:
                // Each of these reactions is returned only if it was allowed; anything else throws
                // InvalidOperationException with the problem as inner exception.
                if ((allowed & report.Reaction) == 0)
                    throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34770), new object[] { report.Reaction, problemType }), error);
                reaction = report.Reaction;
                return report;

            case BatchProblemReactions.Rename:
                if ((allowed & BatchProblemReactions.Rename) == 0)
                    throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34770), new object[] { report.Reaction, problemType }), error);
                // A rename without a new name cannot be carried out and throws.
                if (report.NewName == null)
                    throw new InvalidOperationException(StringLookup.GetString(34683), error);
                reaction = BatchProblemReactions.Rename;
                return report;

            case BatchProblemReactions.Cancel:
                throw CreateProblem(StringLookup.GetString(29828), error, TransferProblemType.OperationCanceled);

            case BatchProblemReactions.Fail:
                // Fail rethrows the problem that was passed in.
                throw error;

            default:
                throw new InvalidOperationException(StringUtilities.Format(StringLookup.GetString(34618), new object[] { report.Reaction }), error);
        }
    }

    /// <summary>
    /// Returns null for a local path that does not exist. Security, access and I/O errors are
    /// wrapped in TransferException, so callers' catch blocks report them as problems.
    /// </summary>
    private FileItem GetLocalItem(string path)
    {
        try
        {
            LocalItem item = new LocalItem(path);
            if (!item.Exists)
                return null;
            return new FileItem(item);
        }
        catch (SecurityException error)
        {
            throw new TransferException(error);
        }
        catch (UnauthorizedAccessException error)
        {
            throw new TransferException(error);
        }
        catch (IOException error)
        {
            throw new TransferException(error);
        }
    }

    /// <summary>
    /// Deletes the wrapped local item and turns security, access and I/O errors into a
    /// TransferException whose message names the item, its kind and the system's message.
    /// </summary>
    private void DeleteLocalItem(FileItem item)
    {
        try
        {
            ((LocalItem)item.WrappedItem).Delete();
        }
        catch (SecurityException error)
        {
            string kind = item.IsFile ? StringLookup.GetString(47418) : StringLookup.GetString(47364);
            string message = StringUtilities.Format(StringLookup.GetString(34703) + error.Message, new object[] { item.Path, kind });
            throw new TransferException(message, error);
        }
        catch (UnauthorizedAccessException error)
        {
            string kind = item.IsFile ? StringLookup.GetString(47418) : StringLookup.GetString(47364);
            string message = StringUtilities.Format(StringLookup.GetString(34703) + error.Message, new object[] { item.Path, kind });
            throw new TransferException(message, error);
        }
        catch (IOException error)
        {
            string kind = item.IsFile ? StringLookup.GetString(47418) : StringLookup.GetString(47364);
            string message = StringUtilities.Format(StringLookup.GetString(34703) + error.Message, new object[] { item.Path, kind });
            throw new TransferException(message, error);
        }
    }

    /// <summary>
    /// Lists a local directory. With enqueue true it pushes matching children onto PendingItems and
    /// returns how many entries were read. With enqueue false it only counts the entries. Errors
    /// become TransferException, with a different message for an I/O failure on a link whose
    /// directory exists.
    /// </summary>
    private int ListLocalDirectory(PendingItem item, bool enqueue)
    {
        LocalItem directory = (LocalItem)item.CurrentItem.WrappedItem;
        try
        {
            if (enqueue)
            {
                LocalItem[] directories = directory.GetDirectories2();
                LocalItem[] files = directory.GetFiles2();

                // Files are filtered here, while subdirectories are filtered later, when traversal
                // checks their own filters.
                foreach (LocalItem file in files)
                {
                    if (ExcludedItemPath != null && string.Compare(ExcludedItemPath, file.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                        continue;

                    if (item.PathFilter.IsMatch(file.FullPath, SourceSeparators, ItemKind.File))
                    {
                        QueueChildItem(item, new FileItem(file));
                        LogMessage(StringLookup.GetString(34733), file.FullPath);
                    }
                }

                // Subdirectories are pushed after files, so BuildHierarchy's stack takes the last
                // of them first.
                foreach (LocalItem subdirectory in directories)
                {
                    if (ExcludedItemPath != null && string.Compare(ExcludedItemPath, subdirectory.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                        continue;

                    QueueChildItem(item, new FileItem(subdirectory));
                    LogMessage(StringLookup.GetString(32839), subdirectory.FullPath);
                }

                // The count includes excluded and unmatched entries.
                return files.Length + directories.Length;
            }

            // Without queuing only the number of entries matters; DeleteItem compares it with zero
            // to decide whether a moved directory can go.
            return Directory.GetFiles(directory.FullPath).Length + Directory.GetDirectories(directory.FullPath).Length;
        }
        catch (SecurityException error)
        {
            string message = StringUtilities.Format(StringLookup.GetString(32796) + error.Message, new object[] { item.CurrentPath });
            throw new TransferException(message, error);
        }
        catch (UnauthorizedAccessException error)
        {
            string message = StringUtilities.Format(StringLookup.GetString(32796) + error.Message, new object[] { item.CurrentPath });
            throw new TransferException(message, error);
        }
        catch (IOException error)
        {
            string message;
            if (item.CurrentItem.IsLink && FileHelper.DirectoryExists(item.CurrentPath))
                message = StringUtilities.Format(StringLookup.GetString(32805) + error.Message, new object[] { item.CurrentPath });
            else
                message = StringUtilities.Format(StringLookup.GetString(32796) + error.Message, new object[] { item.CurrentPath });
            throw new TransferException(message, error);
        }
    }

    /// <summary>
    /// Creates a local directory after trimming its trailing separator; access and I/O errors
    /// become TransferException naming the path.
    /// </summary>
    private void CreateLocalDirectory(string path)
    {
        try
        {
            string trimmed = CoreUtilities.TrimTrailingSeparator(path);
            FileHelper.CreateDirectory(trimmed);
        }
        catch (UnauthorizedAccessException error)
        {
            throw new TransferException(StringUtilities.Format(StringLookup.GetString(33008) + error.Message, new object[] { path }), error);
        }
        catch (IOException error)
        {
            throw new TransferException(StringUtilities.Format(StringLookup.GetString(33008) + error.Message, new object[] { path }), error);
        }
    }

    /// <summary>
    /// Copies the source item's timestamps, as selected by AttributeFlagsOption, onto the
    /// downloaded local file; access and I/O errors become TransferException.
    /// </summary>
    private void ApplyLocalAttributes(string path, FileItem item)
    {
        try
        {
            FileHelper.ApplyTimestamps(path, item, AttributeFlagsOption);
        }
        catch (UnauthorizedAccessException error)
        {
            throw new TransferException(StringUtilities.Format(StringLookup.GetString(32910) + error.Message, new object[] { path }), error);
        }
        catch (IOException error)
        {
            throw new TransferException(StringUtilities.Format(StringLookup.GetString(32910) + error.Message, new object[] { path }), error);
        }
    }

    /// <summary>
    /// Called after each upload when AttributeFlagsOption is not the default; the base version
    /// always throws.
    /// </summary>
    protected virtual void PreserveRemoteAttributes(string path, FileItem item)
    {
        throw new NotSupportedException(StringLookup.GetString(32938));
    }

    protected virtual Exception CreateNotFoundException(string message)
    {
        return CreateException(message);
    }

    /// <summary>
    /// Called only for OverwriteIfDifferentChecksum when lengths match; the base version always
    /// throws.
    /// </summary>
    protected virtual bool CompareChecksums(FileItem localItem, FileItem remoteItem)
    {
        throw new NotSupportedException(StringLookup.GetString(33149));
    }

    protected virtual void LogMessage(string format, params object[] args)
    {
    }

    /// <summary>
    /// Turns a step into an event. Traversal steps raise OperationStarted when the engine wants
    /// them. For deletes, completion steps raise ItemCompleted. For other actions, file, directory
    /// and batch steps raise ProgressChanged after resetting the per-file counters. The steps
    /// listed with a bare return raise nothing here.
    /// </summary>
    protected virtual void OnStepChanged(TransferStep step)
    {
        switch (step)
        {
            case TransferStep.HierarchyRetrieving:
            case TransferStep.HierarchyRetrieved:
            case TransferStep.DirectoryListing:
            case TransferStep.DirectoryListed:
                if (ReportsStartEvents)
                    RaiseOperationStarted(ProgressEventFactory.CreateStartedArgs(OperationCodes.ToTraversingState(step), State));
                return;

            case TransferStep.HierarchyRetrievalFailed:
            case TransferStep.TransferringFile:
            case TransferStep.FileSkipped:
            case TransferStep.FileFailed:
            case TransferStep.DirectoryCreated:
            case TransferStep.DirectorySkipped:
            case TransferStep.DirectoryFailed:
            case TransferStep.DirectoryListingFailed:
            case TransferStep.DirectoryListingAborted:
                return;
        }

        // Deletions report through completion events only, and only when the engine asks for them.
        if (State.Action == TransferAction.Deleting)
        {
            if (!ReportsCompletionEvents)
                return;

            switch (step)
            {
                case TransferStep.FileProcessing:
                case TransferStep.DirectoryProcessing:
                case TransferStep.FileDeleted:
                case TransferStep.DirectoryDeleted:
                case TransferStep.BatchCompleted:
                    RaiseItemCompleted(ProgressEventFactory.CreateCompletedArgs(OperationCodes.ToDeleteProgressState(step), State));
                    break;
            }
            return;
        }

        if (!ReportsProgressCounters)
            return;

        switch (step)
        {
            case TransferStep.FileProcessing:
                // A new file resets the per-file counters to its length and zero transferred;
                // directories and the end of the batch use -1 as the length.
                State.CurrentFileLength = State.CurrentItem.Length;
                State.CurrentFileTransferred = 0L;
                RaiseProgressChanged(ProgressEventFactory.CreateProgressArgs(OperationCodes.ToTransferProgressState(step), State, 0L, 0));
                break;

            case TransferStep.FileTransferred:
                RaiseProgressChanged(ProgressEventFactory.CreateProgressArgs(OperationCodes.ToTransferProgressState(step), State, 0L, 0));
                break;

            case TransferStep.DirectoryProcessing:
            case TransferStep.BatchCompleted:
                State.CurrentFileLength = -1L;
                State.CurrentFileTransferred = 0L;
                RaiseProgressChanged(ProgressEventFactory.CreateProgressArgs(OperationCodes.ToTransferProgressState(step), State, 0L, 0));
                break;

            // An Unsupported step throws, so it can never pass here silently.
            case TransferStep.Unsupported:
                throw new InvalidOperationException(StringLookup.GetString(33042));
        }
    }
}
