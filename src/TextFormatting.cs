/*
 * Declares a viewport rectangle and the text-formatting enums for colors, font styles, alignment,
 * underline kinds and an edit mode.
 */
using System;

internal struct Viewport
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

[Flags]
public enum Color
{
    /// <summary>
    /// Foreground bits sit in the low nibble and background bits in the next, so BackgroundRed |
    /// ForegroundIntensity is 64 + 8 = 72.
    /// </summary>
    BackgroundIntensity = 128,
    BackgroundRed = 64,
    BackgroundGreen = 32,
    BackgroundBlue = 16,
    ForegroundIntensity = 8,
    ForegroundRed = 4,
    ForegroundGreen = 2,
    ForegroundBlue = 1,
    Underscore = 32768,
}

[Flags]
public enum Flags22
{
    Bold = 1,
    Italic = 2,
    Link = 32,
    Imprint = 4096,
    RevisionAuthor = 32768,
    Outline = 512,
    Hidden = 256,
}

public enum Alignment
{
    Left = 1,
    Right = 2,
    Center = 3,
}

[Flags]
public enum Flags3 : long
{
    None = 0L,
    Bold = 1L,
    Italic = 2L,
    Underline = 4L,
    Strikeout = 8L,
    Protected = 16L,
}

[Flags]
public enum Flags4 : long
{
    None = 0L,
}

public enum Format
{
    /// <summary>
    /// The colors sit in bits 16 and up: shifting right by 16 gives 1 for Black through 9 for Gray,
    /// with Green at 4 and 3 left unnamed.
    /// </summary>
    Default = 0,
    Black = 65536,
    Blue = 131072,
    Green = 262144,
    Magenta = 327680,
    Red = 393216,
    Yellow = 458752,
    White = 524288,
    Gray = 589824,
}

public enum Weight
{
    None = 0,
    Single = 1,
    Word = 2,
    Double = 3,
    Dotted = 4,
    Dash = 5,
    DashDot = 6,
    DashDotDot = 7,
    Wave = 8,
}

internal enum Mode2
{
    Normal = 0,
    Insert = 1,
    Overwrite = 2,
}
