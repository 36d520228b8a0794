/*
 * Formats log entries into text lines and hands them to WriteRaw, which subclasses override to
 * emit them. Write filters by the minimum Level, maps the level to a name and fills a format with
 * the time, level, type name, object id, thread id, area and message. The buffer overload
 * validates its range, appends a hex dump of the bytes to the message and passes the result to the
 * single-message Write. Static helpers write provider and environment details to any ILogWriter.
 */
using System;
using System.Text;
using Rebex;

public abstract class LogWriterBase : Rebex.ILogWriter, IDisposable
{
private Rebex.LogLevel minimumLevel;
private readonly int instanceId;
private static int lastInstanceId;
protected LogWriterBase ()
{
minimumLevel = Rebex.LogLevel.Info;
// Interlocked gives each instance a distinct id, starting at 1, even when instances are
// constructed on several threads.
instanceId = System.Threading.Interlocked.Increment (ref lastInstanceId);
}
public Rebex.LogLevel Level {
get { return minimumLevel; }
set { minimumLevel = value; }
}
/// <summary>
/// Always false here; a subclass that overrides it to return true makes both Write overloads throw
/// ObjectDisposedException.
/// </summary>
protected virtual bool IsDisposed {
get { return false; }
}
public virtual void Close ()
{
Dispose ();
}
protected virtual void Dispose (bool disposing)
{
}
public virtual void Write (Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message)
{
if (IsDisposed) {
throw new ObjectDisposedException (GetType ().Name);
}
if (level < minimumLevel || level == Rebex.LogLevel.Off) {
return;
}
string levelName;
switch (level) {
case Rebex.LogLevel.Verbose:
levelName = StringLookup.GetString (45477);
break;
case Rebex.LogLevel.Debug:
levelName = StringLookup.GetString (45661);
break;
case Rebex.LogLevel.Info:
levelName = StringLookup.GetString (45655);
break;
case Rebex.LogLevel.Error:
levelName = StringLookup.GetString (45650);
break;
default:
// A level not listed gets a prefix followed by its numeric value, so its entry is still written
// rather than dropped.
levelName = StringLookup.GetString (45644) + (int) level;
break;
}
var typeName = (objectType != null) ? objectType.Name : string.Empty;
var threadId = CoreUtilities.CurrentThreadId;
WriteRaw (StringUtilities.Format (StringLookup.GetString (45638), new object[] {
DateTime.Now,
levelName,
typeName,
objectId,
threadId,
area,
message,
Environment.NewLine
}));
}
public virtual void Write (Rebex.LogLevel level, System.Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int length)
{
if (IsDisposed) {
throw new ObjectDisposedException (GetType ().Name);
}
if (buffer == null) {
throw new ArgumentNullException (StringLookup.GetString (20084), StringLookup.GetString (45580));
}
if (offset < 0) {
throw ExceptionFactory.ArgumentOutOfRange (StringLookup.GetString (7007), offset, StringLookup.GetString (8343));
}
if (length < 0) {
throw ExceptionFactory.ArgumentOutOfRange (StringLookup.GetString (58145), length, StringLookup.GetString (8343));
}
// Written as a subtraction so that offset plus length cannot overflow int. These range checks run
// before the level filter, so a bad range throws even when the entry would be skipped.
if (buffer.Length - offset < length) {
throw new ArgumentException (StringLookup.GetString (45621), StringLookup.GetString (7007));
}
if (level < minimumLevel || level == Rebex.LogLevel.Off) {
return;
}
var newLine = Environment.NewLine;
var text = new StringBuilder (message);
// One dump row per 16 bytes; for example, length 20 gives a row at position 0 with 16 bytes and a
// row at 16 with 4 bytes.
for (int position = 0; position < length; position += 16) {
int count = Math.Min (16, length - position);
string hex;
// Rows over 8 bytes split into two groups separated by an extra space. A full row is 23 + 1 + 23 =
// 47 characters, the pad width, so the text column lines up. A 10-byte row is 23 + 1 + 5 = 29
// characters, padded with 18 spaces.
if (count <= 8) {
hex = BitConverter.ToString (buffer, offset + position, count);
} else {
hex = BitConverter.ToString (buffer, offset + position, 8) + ' ' + BitConverter.ToString (buffer, offset + position + 8, count - 8);
}
StringBuilderExtensions.AppendFormattedParams (text, StringLookup.GetString (45605), new object[] {
position > 65535 ? "" : StringLookup.GetString (28892),
position,
hex.PadRight (47),
newLine
});
for (int index = 0; index < count; index++) {
byte value = buffer [offset + position + index];
// Bytes 32 to 126 show as their character; all others show as a dot.
if (value < 32 || value >= 127) {
text.Append ('.');
} else {
text.Append ((char) value);
}
}
}
Write (level, objectType, objectId, area, text.ToString ());
}
/// <summary>
/// Throws NotSupportedException by default, so a subclass must override this for Write to produce
/// output.
/// </summary>
protected virtual void WriteRaw (string text)
{
throw new NotSupportedException (StringLookup.GetString (45777));
}
internal void LogCreation ()
{
LogSessionDetails (this, ConnectionDefaults.CreateDefaultInfo (), new Choice (), GetType (), instanceId, false);
}
internal static void LogMessage (Rebex.ILogWriter writer, ProviderInfo info, Choice? choice, System.Type objectType, int objectId)
{
LogSessionDetails (writer, info, choice, objectType, objectId, false);
}
/// <summary>
/// Writes the provider's joined name, location and description with a trial suffix when choice is
/// Trial, then the operating system description, then culture encoding info. A fourth entry follows
/// only when the feature flag differs from its default. The third entry is always Info; the rest
/// use Info when informational is true and Error otherwise, and LogCreation and LogMessage both
/// pass false.
/// </summary>
internal static void LogSessionDetails (Rebex.ILogWriter writer, ProviderInfo info, Choice? choice, System.Type objectType, int objectId, bool informational)
{
if (writer == null) {
return;
}
var parts = new string [] {
info.Name,
StringLookup.GetString (28892),
info.Location,
StringLookup.GetString (45715),
info.Description
};

var data = StringUtilities.ConcatAll (parts);
var suffix = (choice == Choice.Trial) ? StringLookup.GetString (45709) : "";
var level = informational ? Rebex.LogLevel.Info : Rebex.LogLevel.Error;
writer.Write (level, objectType, objectId, StringLookup.GetString (881), StringUtilities.Format (StringLookup.GetString (45700), new object[] { data, suffix }));
writer.Write (level, objectType, objectId, StringLookup.GetString (881), CoreUtilities.GetOperatingSystemDescription ());
writer.Write (Rebex.LogLevel.Info, objectType, objectId, StringLookup.GetString (881), StringUtilities.Format (StringLookup.GetString (45747), new object[] { CoreUtilities.GetCultureEncodingInfo () }));
var enabled = FeatureFlags2.Enabled;

if (enabled != FeatureFlags2.EnabledByDefault) {
writer.Write (level, objectType, objectId, StringLookup.GetString (881), StringLookup.GetString (45734) + (enabled ? StringLookup.GetString (45892) : StringLookup.GetString (45901)));
}
}
public void Dispose()
{
Dispose(true);
// Dispose(true) does nothing here unless a subclass overrides it; SuppressFinalize stops the
// runtime calling a finalizer on an already disposed subclass.
GC.SuppressFinalize(this);
}
}
