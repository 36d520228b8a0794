/*
 * Decides which relative paths match a set of include and exclude patterns, and collects the
 * matching local files and directories under a root. Each pattern is stored as a PatternSpec and
 * compiled into regexes for three item kinds: files, directories and directories that are
 * traversed. MatchesPath checks the exclude regexes of the requested kind before the include
 * regexes. GetItems and CollectItems walk the tree and ask MatchesPath at each level. Changing
 * separators or case sensitivity calls Rebuild, which recompiles every regex from the stored
 * specs.
 */
using System;
using System.Text.RegularExpressions;

internal class PathFilter
{
  /// <summary>
  /// Never null, because the RootPath setter throws. When empty, GetItems falls back to a looked-up
  /// default path.
  /// </summary>
  private string rootPath;
  private bool caseSensitive;
  private bool matchDirectories;
  private bool matchFiles;
  private bool includeHidden;
  /// <summary>
  /// The first entry of separators is the canonical separator that the other entries are normalized
  /// to, and separator and separatorString cache it.
  /// </summary>
  private string separatorString;
  private char separator;
  private char[] separators;
  /// <summary>
  /// These six lists are derived data only: Rebuild clears them and regenerates them from
  /// includeSpecs and excludeSpecs.
  /// </summary>
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> fileIncludes;
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> directoryIncludes;
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> traverseIncludes;
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> fileExcludes;
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> directoryExcludes;
  private System.Collections.Generic.List<System.Text.RegularExpressions.Regex> traverseExcludes;
  /// <summary>
  /// Holds the original pattern text and mode in the order they were added, so Rebuild can replay
  /// them.
  /// </summary>
  private PathFilter.PatternList includeSpecs;
  private PathFilter.PatternList excludeSpecs;
  private static char[] defaultSeparators;
  /// <summary>
  /// Computed on first access and then cached. It has one entry when the primary and alternate
  /// separators are equal, otherwise two, with the primary first so it becomes canonical.
  /// </summary>
  private static char[] DefaultSeparators
  {
    get
    {
      char[] current = PathFilter.defaultSeparators;
      if (current == null)
      {
        if (CoreUtilities.PrimarySeparator == CoreUtilities.AltSeparator)
        {
          PathFilter.defaultSeparators = new char[1]{ CoreUtilities.PrimarySeparator };
        }
        else
        {
          PathFilter.defaultSeparators = new char[2]{ CoreUtilities.PrimarySeparator, CoreUtilities.AltSeparator };
        }
      }
      return PathFilter.defaultSeparators;
    }
  }

  private char Separator
  {
    get
    {
      return this.separator;
    }
  }

  public string RootPath
  {
    get
    {
      return this.rootPath;
    }
    set
    {
      if (value == null)
        throw new ArgumentNullException(StringLookup.GetString(26928), StringLookup.GetString(33757));
      this.rootPath = value;
    }
  }

  public bool CaseSensitive
  {
    get
    {
      return this.caseSensitive;
    }
    set
    {
      // Regex options are fixed when a regex is built, so a real change must recompile everything.
      // An unchanged value returns early to skip that cost.
      if (this.caseSensitive == value)
        return;
      this.caseSensitive = value;
      this.Rebuild();
    }
  }

  /// <summary>
  /// MatchDirectories and MatchFiles are read only by CollectItems; MatchesPath ignores them.
  /// </summary>
  public bool MatchDirectories
  {
    get
    {
      return this.matchDirectories;
    }
    set
    {
      this.matchDirectories = value;
    }
  }

  public bool MatchFiles
  {
    get
    {
      return this.matchFiles;
    }
    set
    {
      this.matchFiles = value;
    }
  }

  public bool IncludeHidden
  {
    get
    {
      return this.includeHidden;
    }
    set
    {
      this.includeHidden = value;
    }
  }

  public PathFilter()
    : this(string.Empty)
  {
  }

  public PathFilter(string rootPath)
    : this(rootPath, PathFilter.DefaultSeparators)
  {
  }

  public PathFilter(params char[] separators)
    : this(string.Empty, separators)
  {
  }

  /// <summary>
  /// The regex lists and spec lists must exist before SetSeparators runs, because SetSeparators
  /// calls Rebuild, which clears them. With no specs yet, that Rebuild only clears. A null or empty
  /// separator array throws.
  /// </summary>
  public PathFilter(string rootPath, params char[] separators)
  {
    if (separators == null)
      throw new ArgumentNullException(StringLookup.GetString(37011), StringLookup.GetString(23451));
    switch (separators.Length)
    {
      case 0:
        throw new ArgumentException(StringLookup.GetString(54700), StringLookup.GetString(37011));
      default:
        this.RootPath = rootPath;
        this.MatchDirectories = true;
        this.MatchFiles = true;
        this.fileIncludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.directoryIncludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.traverseIncludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.fileExcludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.directoryExcludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.traverseExcludes = new System.Collections.Generic.List<System.Text.RegularExpressions.Regex>();
        this.includeSpecs = new PathFilter.PatternList();
        this.excludeSpecs = new PathFilter.PatternList();
        this.SetSeparators(separators);
        break;
    }
  }

  /// <summary>
  /// The pattern is added as a Recursive include.
  /// </summary>
  public PathFilter(string rootPath, string pattern)
    : this(rootPath)
  {
    this.AddInclude(pattern);
  }

  public PathFilter(string rootPath, string pattern, ItemInfo2 mode)
    : this(rootPath)
  {
    this.AddIncludeMode(pattern, mode);
  }

  /// <summary>
  /// The array is copied so that later changes to the caller's array have no effect. Rebuild
  /// follows because the compiled regexes embed the canonical separator.
  /// </summary>
  private void SetSeparators(params char[] separators)
  {
    if (separators == null)
      throw new ArgumentNullException(StringLookup.GetString(37011), StringLookup.GetString(23451));
    switch (separators.Length)
    {
      case 0:
        throw new ArgumentException(StringLookup.GetString(54700), StringLookup.GetString(37011));
      default:
        this.separators = new char[separators.Length];
        Array.Copy(separators, this.separators, separators.Length);
        this.separator = this.separators[0];
        this.separatorString = this.separators[0].ToString();
        this.Rebuild();
        break;
    }
  }

  public void AddInclude(string pattern)
  {
    this.AddIncludeMode(pattern, ItemInfo2.Recursive);
  }

  public virtual void AddIncludeMode(string pattern, ItemInfo2 mode)
  {
    this.AddIncludeCore(pattern, mode, true);
  }

  /// <summary>
  /// Validation and parsing run before AddSpec, so a pattern that throws is never stored. Rebuild
  /// passes remember=false so that replaying a spec does not store it a second time.
  /// </summary>
  private void AddIncludeCore(string pattern, ItemInfo2 mode, bool remember)
  {
    this.ValidatePattern(pattern, mode);
    bool matchFile;
    string fileSuffix;
    bool matchDirectory;
    string directorySuffix;
    bool isDeep;
    string expression = this.ParsePattern(pattern, mode, out matchFile, out fileSuffix, out matchDirectory, out directorySuffix, out isDeep);
    if (remember)
      this.includeSpecs.AddSpec(pattern, mode);
    // The file regex matches the expression itself. For Recursive patterns a second file regex
    // adds fileSuffix.
    if (matchFile)
      this.fileIncludes.Add(this.CreateRegex(expression, true, true));
    if (fileSuffix != null)
      this.fileIncludes.Add(this.CreateRegex(expression + fileSuffix, true, true));
    // When a suffix exists, only the suffixed form becomes a directory include, and expression
    // keeps the suffix for the traversal steps below.
    if (directorySuffix != null)
    {
      expression += directorySuffix;
      this.directoryIncludes.Add(this.CreateRegex(expression, false, true));
    }
    else if (matchDirectory)
      this.directoryIncludes.Add(this.CreateRegex(expression, false, true));
    // If the token that marks isDeep appears, one traverse regex covers the prefix cut two
    // characters past the token's start. deepIndex is then moved back one position, so the loop
    // stops at the separator just before the token.
    int deepIndex = expression.IndexOf(StringLookup.GetString(48891), StringComparison.Ordinal);
    if (deepIndex >= 0)
    {
      expression = expression.Substring(0, deepIndex + 2);
      --deepIndex;
      this.traverseIncludes.Add(this.CreateRegex(expression, false, true));
    }
    int separatorIndex;
    // One traverse regex is added per parent prefix. For example, with '/' as the separator,
    // "a/b/c.txt" adds "a" and then "a/b", and the loop ends when IndexOf returns -1. A separator
    // at index 0 also ends the loop.
    for (int startIndex = 0; (separatorIndex = expression.IndexOf(this.Separator, startIndex)) > 0; startIndex = separatorIndex + 1)
    {
      if (separatorIndex == deepIndex)
        return;
      this.traverseIncludes.Add(this.CreateRegex(expression.Substring(0, separatorIndex), false, true));
    }
  }

  public void AddExclude(string pattern)
  {
    this.AddExcludeMode(pattern, ItemInfo2.Recursive);
  }

  public virtual void AddExcludeMode(string pattern, ItemInfo2 mode)
  {
    this.AddExcludeCore(pattern, mode, true);
  }

  /// <summary>
  /// Exclude directory regexes are built with includeDeep=false. Both the plain and the suffixed
  /// directory forms are added, not one or the other.
  /// </summary>
  private void AddExcludeCore(string pattern, ItemInfo2 mode, bool remember)
  {
    this.ValidatePattern(pattern, mode);
    bool matchFile;
    string fileSuffix;
    bool matchDirectory;
    string directorySuffix;
    bool isDeep;
    string expression = this.ParsePattern(pattern, mode, out matchFile, out fileSuffix, out matchDirectory, out directorySuffix, out isDeep);
    if (remember)
      this.excludeSpecs.AddSpec(pattern, mode);
    if (matchFile)
      this.fileExcludes.Add(this.CreateRegex(expression, true, true));
    if (fileSuffix != null)
      this.fileExcludes.Add(this.CreateRegex(expression + fileSuffix, true, true));
    if (matchDirectory)
      this.directoryExcludes.Add(this.CreateRegex(expression, false, false));
    if (directorySuffix != null)
      this.directoryExcludes.Add(this.CreateRegex(expression + directorySuffix, false, false));
    // No parent-prefix traverse regexes are made here, so excluding a nested item never stops the
    // walk through its ancestors. When directorySuffix is null, the concatenation yields
    // expression alone.
    if (!isDeep)
      return;
    this.traverseExcludes.Add(this.CreateRegex(expression + directorySuffix, false, true));
  }

  /// <summary>
  /// The path must be non-null, non-blank and must not start with any separator. Separators are
  /// normalized before matching.
  /// </summary>
  public virtual bool MatchesPath(string path, ItemKind kind)
  {
    if (path == null)
      throw new ArgumentNullException(StringLookup.GetString(37055), StringLookup.GetString(33757));
    if (path.Trim().Length == 0)
      throw new ArgumentException(StringLookup.GetString(48327), StringLookup.GetString(37055));
    if (this.StartsWithSeparator(path))
      throw new ArgumentException(StringLookup.GetString(37042), StringLookup.GetString(37055));
    string normalized = this.NormalizeSeparators(path);
    if (normalized.Length > 1 && (this.ContainsSegment(normalized, StringLookup.GetString(18389)) || this.ContainsSegment(normalized, StringLookup.GetString(48700))))
      throw new ArgumentException(StringUtilities.Format(StringLookup.GetString(37198), new object[1]{ path }), StringLookup.GetString(37055));
    System.Collections.Generic.List<System.Text.RegularExpressions.Regex> includes;
    System.Collections.Generic.List<System.Text.RegularExpressions.Regex> excludes;
    switch (kind)
    {
      case ItemKind.File:
        // A path of just "." is never a file match, and neither is a path that ends with a
        // separator.
        if (normalized.Length == 1 && normalized[0] == '.' || this.EndsWithSeparator(normalized))
          return false;
        includes = this.fileIncludes;
        excludes = this.fileExcludes;
        break;
      case ItemKind.Directory:
        if (normalized.Length == 1 && normalized[0] == '.')
          return false;
        includes = this.directoryIncludes;
        excludes = this.directoryExcludes;
        break;
      case ItemKind.TraversedDirectory:
        // For the root "." path, traversal is allowed exactly when at least one include pattern
        // exists.
        if (normalized.Length == 1 && normalized[0] == '.')
          return this.includeSpecs.Count != 0;
        includes = this.traverseIncludes;
        excludes = this.traverseExcludes;
        break;
      default:
        throw new ArgumentException(StringLookup.GetString(37138), StringLookup.GetString(55915));
    }
    // With no includes of this kind the answer is false. Excludes are checked first, so any
    // matching exclude overrides every include.
    if (includes.Count == 0)
      return false;
    foreach (System.Text.RegularExpressions.Regex regex in excludes)
    {
      if (regex.IsMatch(normalized))
        return false;
    }
    foreach (System.Text.RegularExpressions.Regex regex in includes)
    {
      if (regex.IsMatch(normalized))
        return true;
    }
    return false;
  }

  /// <summary>
  /// The root item's Path is set to empty before the walk. The root must exist and be a directory,
  /// and it is walked only if it passes the TraversedDirectory check.
  /// </summary>
  public Rebex.IO.LocalItemCollection GetItems()
  {
    string path = !string.IsNullOrEmpty(this.rootPath) ? this.rootPath : StringLookup.GetString(18389);
    Rebex.IO.LocalItem root = new Rebex.IO.LocalItem(path);
    Rebex.IO.LocalItem current = root;
    string emptyPath = string.Empty;
    current.SetPath(emptyPath);
    if (!root.Exists)
      throw FileHelper.CreateDirectoryNotFound(StringLookup.GetString(37124), new object[1]{ this.rootPath });
    if (!root.IsDirectory)
      throw FileHelper.CreateDirectoryNotFound(StringLookup.GetString(37339), new object[1]{ this.rootPath });
    Rebex.IO.LocalItemCollection value = new Rebex.IO.LocalItemCollection();
    if (this.MatchesPath(StringLookup.GetString(18389), ItemKind.TraversedDirectory))
      this.CollectItems(value, root);
    return value;
  }

  /// <summary>
  /// Files are handled before subdirectories, and the walk is depth-first. Each directory is
  /// inserted at the count recorded before recursing into it. For example, if the count is 3 and
  /// two children are added at 3 and 4, the directory goes to 3 and its children shift to 4 and 5,
  /// so a directory always precedes its contents.
  /// </summary>
  private void CollectItems(Rebex.IO.LocalItemCollection items, Rebex.IO.LocalItem directory)
  {
    Rebex.IO.LocalItem[] files = directory.GetFiles2();
    int fileIndex = 0;
    while (fileIndex < files.Length)
    {
      Rebex.IO.LocalItem localItem = files[fileIndex];
      if (this.MatchFiles && this.MatchesPath(localItem.Path, ItemKind.File))
        items.Add(localItem);
      ++fileIndex;
    }
    Rebex.IO.LocalItem[] directories = directory.GetDirectories2();
    int directoryIndex = 0;
    while (directoryIndex < directories.Length)
    {
      Rebex.IO.LocalItem localItem = directories[directoryIndex];
      int count = items.Count;
      if (this.MatchesPath(localItem.Path, ItemKind.TraversedDirectory))
        this.CollectItems(items, localItem);
      // changed means something beneath this directory was collected.
      bool changed = count != items.Count;
      // When MatchFiles is set, a directory with collected content is always kept. Otherwise it is
      // kept only if it also matches as a Directory, and then only when it has content or
      // MatchDirectories is set.
      if (this.MatchFiles)
      {
        if (changed || this.MatchDirectories && this.MatchesPath(localItem.Path, ItemKind.Directory))
          items.InsertAt(count, localItem);
      }
      else if ((changed || this.MatchDirectories) && this.MatchesPath(localItem.Path, ItemKind.Directory))
        items.InsertAt(count, localItem);
      ++directoryIndex;
    }
  }

  /// <summary>
  /// Throws on a null or blank pattern, a pattern that starts with a separator, or an unknown mode.
  /// </summary>
  private void ValidatePattern(string pattern, ItemInfo2 mode)
  {
    if (pattern == null)
      throw new ArgumentNullException(StringLookup.GetString(48835), StringLookup.GetString(37357));
    if (pattern.Trim().Length == 0)
      throw new ArgumentException(StringLookup.GetString(37269), StringLookup.GetString(48835));
    if (this.StartsWithSeparator(pattern))
      throw new ArgumentException(StringLookup.GetString(37308), StringLookup.GetString(48835));
    this.ValidateMode(mode);
  }

  /// <summary>
  /// isDeep is computed before trailing separators are trimmed. A trailing separator turns off file
  /// matching.
  /// </summary>
  private string ParsePattern(string pattern, ItemInfo2 mode, out bool matchFile, out string fileSuffix, out bool matchDirectory, out string directorySuffix, out bool isDeep)
  {
    string str = this.CollapseWildcards(this.NormalizeSeparators(pattern));
    if (this.ContainsSegment(str, StringLookup.GetString(18389)) || this.ContainsSegment(str, StringLookup.GetString(48700)))
      throw new ArgumentException(StringLookup.GetString(37457), StringLookup.GetString(48835));
    isDeep = str.EndsWith(StringLookup.GetString(48891), StringComparison.Ordinal);
    if (str.EndsWith(this.separatorString, StringComparison.Ordinal))
    {
      matchFile = false;
      str = str.TrimEnd(this.Separator);
      if (str.Length == 0)
        throw new ArgumentException(StringLookup.GetString(37269), StringLookup.GetString(48835));
    }
    else
      matchFile = true;
    switch (mode)
    {
      // Recursive appends a separator-plus-token suffix unless the pattern already ends with the
      // token, and it always forces isDeep to true.
      case ItemInfo2.Recursive:
        matchDirectory = true;
        if (isDeep)
          fileSuffix = directorySuffix = null;
        else
          fileSuffix = directorySuffix = new string(this.Separator, 1) + StringLookup.GetString(48891);
        isDeep = true;
        break;
      // NonRecursive keeps whatever isDeep the EndsWith check produced and adds no suffix.
      case ItemInfo2.NonRecursive:
        matchDirectory = true;
        fileSuffix = directorySuffix = null;
        break;
      // The MatchFiles modes never match directories and reject patterns that ended with a
      // separator.
      case ItemInfo2.MatchFilesShallow:
        matchDirectory = false;
        fileSuffix = directorySuffix = null;
        isDeep = false;
        if (!matchFile)
          throw new ArgumentException(StringLookup.GetString(37394), StringLookup.GetString(48835));
        break;
      case ItemInfo2.MatchFilesDeep:
        matchDirectory = false;
        fileSuffix = directorySuffix = null;
        isDeep = false;
        if (!matchFile)
          throw new ArgumentException(StringLookup.GetString(37394), StringLookup.GetString(48835));
        str = this.BuildDeepPattern(str);
        break;
      default:
        throw new ArgumentException(StringLookup.GetString(37421), StringLookup.GetString(55915));
    }
    return str;
  }

  /// <summary>
  /// The pattern is split at its last separator, and the tail keeps that separator. For example,
  /// "a/b.txt" gives "a/" and "/b.txt". A pattern with no separator is formatted with the separator
  /// and the whole pattern.
  /// </summary>
  private string BuildDeepPattern(string pattern)
  {
    int index = pattern.LastIndexOf(this.Separator);
    if (index < 0)
      return StringUtilities.Format(StringLookup.GetString(37579), new object[2]
      {
        this.Separator,
        pattern
      });
    return StringUtilities.Format(StringLookup.GetString(37570), new object[2]
    {
      pattern.Substring(0, index + 1),
      pattern.Substring(index)
    });
  }

  /// <summary>
  /// Separator and wildcard combinations are rewritten first. A leading or trailing deep marker is
  /// then stripped and recorded in startsDeep or endsDeep. The rest is regex-escaped and its
  /// escaped wildcards are turned into regex fragments, and finally anchors chosen by matchWhole,
  /// endsDeep and includeDeep are added.
  /// </summary>
  private System.Text.RegularExpressions.Regex CreateRegex(string pattern, bool matchWhole, bool includeDeep)
  {
    string escapedSeparator = System.Text.RegularExpressions.Regex.Escape(this.separatorString);
    pattern = PathFilter.ReplaceAll(pattern, StringUtilities.Format(StringLookup.GetString(37625), new object[1]{ this.Separator }), StringUtilities.Format(StringLookup.GetString(37614), new object[1]{ this.Separator }));
    pattern = PathFilter.ReplaceAll(pattern, StringUtilities.Format(StringLookup.GetString(37608), new object[1]{ this.Separator }), StringUtilities.Format(StringLookup.GetString(37533), new object[1]{ this.Separator }));
    bool startsDeep = pattern.StartsWith(StringLookup.GetString(48891) + this.Separator, StringComparison.Ordinal);
    if (startsDeep)
      pattern = pattern.Remove(0, 3);
    bool endsDeep = pattern.EndsWith(this.Separator + StringLookup.GetString(48891), StringComparison.Ordinal);
    if (endsDeep)
      pattern = pattern.Remove(pattern.Length - 3, 3);
    pattern = System.Text.RegularExpressions.Regex.Escape(pattern);
    pattern = pattern.Replace(StringUtilities.Format(StringLookup.GetString(37527), new object[1]{ escapedSeparator }), StringUtilities.Format(StringLookup.GetString(37516), new object[1]{ escapedSeparator }));
    pattern = pattern.Replace(StringLookup.GetString(37561), StringLookup.GetString(37556));
    pattern = pattern.Replace(StringLookup.GetString(37553), StringUtilities.Format(StringLookup.GetString(37550), new object[1]{ escapedSeparator }));
    pattern = pattern.Replace(StringLookup.GetString(37542), StringLookup.GetString(18389));
    if (startsDeep)
      pattern = StringUtilities.Format(StringLookup.GetString(37539), new object[2]{ escapedSeparator, pattern });
    else
      pattern = "^" + pattern;
    if (matchWhole)
    {
      if (endsDeep)
        pattern += escapedSeparator;
      else
        pattern = pattern + "$";
    }
    else if (endsDeep)
    {
      if (includeDeep)
        pattern = StringUtilities.Format(StringLookup.GetString(37716), new object[2]{ pattern, escapedSeparator });
      else
        pattern = StringUtilities.Format(StringLookup.GetString(37758), new object[2]{ pattern, escapedSeparator });
    }
    else
      pattern = StringUtilities.Format(StringLookup.GetString(37751), new object[2]{ pattern, escapedSeparator });
    // Matching ignores case unless caseSensitive is set.
    return new System.Text.RegularExpressions.Regex(pattern, this.caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase);
  }

  private void ValidateMode(ItemInfo2 mode)
  {
    switch (mode)
    {
      case ItemInfo2.Recursive:
      case ItemInfo2.NonRecursive:
      case ItemInfo2.MatchFilesShallow:
      case ItemInfo2.MatchFilesDeep:
        break;
      default:
        throw new ArgumentException(StringLookup.GetString(37742), StringLookup.GetString(55915));
    }
  }

  /// <summary>
  /// Includes are replayed before excludes, each in the order they were added.
  /// </summary>
  private void Rebuild()
  {
    this.fileIncludes.Clear();
    this.directoryIncludes.Clear();
    this.traverseIncludes.Clear();
    this.fileExcludes.Clear();
    this.directoryExcludes.Clear();
    this.traverseExcludes.Clear();
    for (int index = 0; index < this.includeSpecs.Count; ++index)
      this.AddIncludeCore(this.includeSpecs[index].PatternText, this.includeSpecs[index].Mode, false);
    for (int index = 0; index < this.excludeSpecs.Count; ++index)
      this.AddExcludeCore(this.excludeSpecs[index].PatternText, this.excludeSpecs[index].Mode, false);
  }

  /// <summary>
  /// Checks for a whole segment bounded by separators or string ends. For example, with '/' and
  /// segment "x", "a/x/b" matches through the "/x/" search, while "a/xy" fails all three checks.
  /// </summary>
  private bool ContainsSegment(string path, string segment)
  {
    int pathLength = path.Length;
    int segmentLength = segment.Length;
    if (pathLength < segmentLength)
      return false;
    if (pathLength == segmentLength)
      return path.Equals(segment, StringComparison.Ordinal);
    if (path.EndsWith(this.Separator + segment, StringComparison.Ordinal))
      return true;
    return path.StartsWith(segment + this.Separator, StringComparison.Ordinal) || path.IndexOf(this.Separator + segment + this.Separator, StringComparison.Ordinal) >= 0;
  }

  /// <summary>
  /// Collapses repeated wildcard runs until no change remains.
  /// </summary>
  private string CollapseWildcards(string pattern)
  {
    return PathFilter.ReplaceAll(pattern, StringLookup.GetString(37654), StringLookup.GetString(48891));
  }

  /// <summary>
  /// Alternate separators become the canonical one, then runs of it are collapsed. For example,
  /// "a\/b" with separators '/' and '\' becomes "a//b" and then "a/b".
  /// </summary>
  private string NormalizeSeparators(string path)
  {
    for (int index = 1; index < this.separators.Length; ++index)
      path = path.Replace(this.separators[index], this.Separator);
    return PathFilter.ReplaceAll(path, this.separatorString + this.separatorString, this.separatorString);
  }

  /// <summary>
  /// Repeats the replacement while the length keeps changing. For example, "////" with "//"
  /// replaced by "/" becomes "//", then "/", then stops.
  /// </summary>
  private static string ReplaceAll(string text, string oldValue, string newValue)
  {
    string str;
    while (text.Length != (str = text.Replace(oldValue, newValue)).Length)
      text = str;
    return text;
  }

  /// <summary>
  /// These checks accept any configured separator, not just the canonical one. An empty string
  /// returns false.
  /// </summary>
  private bool EndsWithSeparator(string path)
  {
    if (path.Length == 0)
      return false;
    return Array.IndexOf<char>(this.separators, path[path.Length - 1]) >= 0;
  }

  private bool StartsWithSeparator(string path)
  {
    if (path.Length == 0)
      return false;
    return Array.IndexOf<char>(this.separators, path[0]) >= 0;
  }

  private bool IsRelative(string path)
  {
    return !this.StartsWithSeparator(path);
  }

  /// <summary>
  /// Read-only to outside callers. AddSpec appends through the protected Items list.
  /// </summary>
  private class PatternList : System.Collections.ObjectModel.ReadOnlyCollection<PathFilter.PatternSpec>
  {
    public PatternList()
      : base(new System.Collections.Generic.List<PathFilter.PatternSpec>())
    {
    }

    public void AddSpec(string pattern, ItemInfo2 mode)
    {
      this.Items.Add(new PathFilter.PatternSpec(pattern, mode));
    }
  }

  private class PatternSpec
  {
    private string patternText;
    private ItemInfo2 mode;

    public string PatternText
    {
      get
      {
        return this.patternText;
      }
    }

    public ItemInfo2 Mode
    {
      get
      {
        return this.mode;
      }
    }

    /// <summary>
    /// Throws on null or on a non-PatternSpec argument instead of returning false. Two specs are
    /// equal when both mode and text are equal.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null)
        throw new ArgumentNullException(StringLookup.GetString(53449), StringLookup.GetString(37650));
      PathFilter.PatternSpec other;
      if ((other = obj as PathFilter.PatternSpec) == null)
        throw new ArgumentException(StringLookup.GetString(53449), StringLookup.GetString(37689));
      if (object.Equals(this.Mode, other.Mode))
        return object.Equals(this.PatternText, other.PatternText);
      return false;
    }

    public override int GetHashCode()
    {
      return this.patternText.GetHashCode() ^ (int) this.mode;
    }

    internal PatternSpec(string pattern, ItemInfo2 mode)
    {
      this.patternText = pattern;
      this.mode = mode;
    }

    public override string ToString()
    {
      return StringUtilities.Format(StringLookup.GetString(37665), new object[2]
      {
        this.patternText,
        this.mode
      });
    }
  }
}
