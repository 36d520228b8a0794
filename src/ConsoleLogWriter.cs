/*
 * Writes log lines to the console, coloured by level. Each Write override filters by level and
 * stores the level in currentLevel under a per-instance lock. It then calls the base formatter,
 * which calls back into WriteRaw, and WriteRaw picks the colour from currentLevel.
 */
using System;
using Rebex;

internal class ConsoleLogWriter : LogWriterBase
{
/// <summary>
/// Static, so all instances share it: one writer's set-colour, write and restore-colour sequence
/// cannot interleave with another writer's console output.
/// </summary>
private static object consoleLock = new object ();
private object syncRoot;
private Rebex.LogLevel currentLevel;
private bool colorsEnabled;
public ConsoleLogWriter () : this (Rebex.LogLevel.Info)
{
}
public ConsoleLogWriter (Rebex.LogLevel level)
{
Level = level;
syncRoot = new object ();
// Colours stay on only while the named environment variable is unset.
ColorsEnabled = Environment.GetEnvironmentVariable (StringLookup.GetString (45948)) == null;
}
public bool ColorsEnabled {
get { return colorsEnabled; }
set { colorsEnabled = value; }
}
public override void Write (Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message)
{
if (level < Level || level == Rebex.LogLevel.Off) {
return;
}
lock (syncRoot) {
currentLevel = level;
try {
base.Write (level, objectType, objectId, area, message);
} finally {
// reset
currentLevel = Rebex.LogLevel.Info;
}
}
}
public override void Write (Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
{
if (level < Level || level == Rebex.LogLevel.Off) {
return;
}
// The base buffer overload calls the virtual single-message Write, so this lock is taken again on
// the same thread, which Monitor locks allow.
lock (syncRoot) {
currentLevel = level;
try {
base.Write (level, objectType, objectId, area, message, buffer, offset, length);
} finally {
// reset
currentLevel = Rebex.LogLevel.Info;
}
}
}
protected override void WriteRaw (string text)
{
lock (consoleLock) {
if (CoreUtilities.IsBrowserHost) {
Console.Write (text);
return;
}
bool useColors = ColorsEnabled;
ConsoleColor originalColor = Console.ForegroundColor;
try {
if (useColors) {
ConsoleColor color;
// Error is red, Info white and Verbose dark green; Debug and any other level are gray.
switch (currentLevel) {
case Rebex.LogLevel.Error:
color = ConsoleColor.Red;
break;
default:
color = ConsoleColor.Gray;
break;
case Rebex.LogLevel.Info:
color = ConsoleColor.White;
break;
case Rebex.LogLevel.Debug:
color = ConsoleColor.Gray;
break;
case Rebex.LogLevel.Verbose:
color = ConsoleColor.DarkGreen;
break;
}

Console.ForegroundColor = color;
}
Console.Write (text);
} finally {
if (useColors) {
Console.ForegroundColor = originalColor;
}
}
}
}
}
