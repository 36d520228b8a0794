/*
 * Resolves, caches and inspects text encodings. When CoreUtilities.HasRuntimeType is true, name
 * and code-page lookups first search a fixed table of 22 names paired by index with code pages.
 * Each CodePageEncoding is built once under syncRoot and cached per index. Lookups then check the
 * binary and ASCII names and finally fall back to Encoding.GetEncoding. The other helpers classify
 * encodings, test bytes for UTF-8 validity or UTF-16 patterns, and render decoded text with
 * control characters escaped for display.
 */
using System;
using System.Text;

internal static class TextEncodings
{
private static Encoding asciiEncoding;
private static Encoding defaultEncoding;
private static Encoding binaryEncoding;
private static Encoding utf8WithoutBom;
public static Encoding AsciiEncoding {
get {
if (asciiEncoding == null) {
asciiEncoding = GetEncodingByName (StringLookup.GetString (45940));
}
return asciiEncoding;
}
}
public static Encoding DefaultEncoding {
get {
if (defaultEncoding == null) {
defaultEncoding = Encoding.Default;
}
// Checked on every get. A value matching the name IsUtf8 tests for, from Encoding.Default or the
// setter, is replaced by a UTF8Encoding that writes no byte-order mark.
if (string.Equals (defaultEncoding.WebName, StringLookup.GetString (45931), StringComparison.OrdinalIgnoreCase)) {
defaultEncoding = new UTF8Encoding (false);
}
return defaultEncoding;
}
set {
if (value == null) {
throw new ArgumentNullException (StringLookup.GetString (26928));
}
defaultEncoding = value;
}
}
internal static Encoding BinaryEncoding {
get {
if (binaryEncoding == null) {
// GetEncodingByName returns this same instance for this name.
binaryEncoding = new SingleByteEncoding (StringLookup.GetString (45925), 0, 255);
}
return binaryEncoding;
}
}
public static Encoding Utf8WithoutBom {
get {
if (utf8WithoutBom == null) {
utf8WithoutBom = new UTF8Encoding (false);
}
return utf8WithoutBom;
}
}
private static readonly object syncRoot = new object ();
private static Encoding[] codePageEncodings;
public static string[] GetEncodingNames ()
{
if (CoreUtilities.IsBrowserHost) {
// Clone gives the caller its own copy, so the shared static table cannot be changed through the
// result.
return (string[]) codePageNames.Clone ();
}
var names = new System.Collections.Generic.List<string> ();
var encodings = Encoding.GetEncodings ();
for (int n = 0; n < encodings.Length; n++) {
var info = encodings [n];
var name = info.Name;
// Lowercased only for the comparison below; the original spelling is what gets added.
name = name.ToLower (System.Globalization.CultureInfo.InvariantCulture);
if (CoreUtilities.HasRuntimeType) {
if (name == StringLookup.GetString (45852) || name == StringLookup.GetString (45843) || name == StringLookup.GetString (45828)) {
continue;
}
}

names.Add (info.Name);
}
return names.ToArray ();
}
/// <summary>
/// Parallel to codePages: entry i of each describes the same encoding, and codePageEncodings caches
/// it at index i. Both arrays must therefore keep the same order and length.
/// </summary>
private static readonly string[] codePageNames = new string [] {
StringLookup.GetString (46026),
StringLookup.GetString (46077),
StringLookup.GetString (46064),
StringLookup.GetString (46051),
StringLookup.GetString (45974),
StringLookup.GetString (45961),
StringLookup.GetString (46012),
StringLookup.GetString (45999),
StringLookup.GetString (45986),
StringLookup.GetString (48213),
StringLookup.GetString (48202),
StringLookup.GetString (48255),
StringLookup.GetString (48244),
StringLookup.GetString (48233),
StringLookup.GetString (48158),
StringLookup.GetString (48147),
StringLookup.GetString (48136),
StringLookup.GetString (48189),
StringLookup.GetString (48178),
StringLookup.GetString (48166),
StringLookup.GetString (48346),
StringLookup.GetString (48334),
};
private static readonly int[] codePages = new int[] {
1250, 1251, 1252, 1253, 1254, 1255, 1256,
1257, 1258, 28591, 28592, 28593, 28594,
28595, 28596, 28597, 28598, 28599, 874,
28603, 28605, 437,
};
public static Encoding GetEncodingByName (string name)
{
if (CoreUtilities.HasRuntimeType) {
for (int index = 0; index < codePageNames.Length; index++) {
// Case-insensitive, so any casing of a table name matches; the name is then replaced by the
// table's own spelling before the encoding is built.
int comparison = string.Compare (name, codePageNames [index], StringComparison.OrdinalIgnoreCase);
if (comparison == 0) {
// The null check and the store both happen inside the lock, so concurrent callers share one
// instance per index.
lock (syncRoot) {
if (codePageEncodings == null) {
codePageEncodings = new Encoding [codePageNames.Length];
}
var encoding = codePageEncodings [index];
if (encoding == null) {
name = codePageNames [index];
int codePage = codePages [index];
encoding = new CodePageEncoding (index, name, codePage);
codePageEncodings [index] = encoding;
}
return encoding;
}
}
}
}
if (string.Compare (name, StringLookup.GetString (45925), StringComparison.OrdinalIgnoreCase) == 0) {
return BinaryEncoding;
}
if (CoreUtilities.HasRuntimeType) {
if (string.Compare (name, StringLookup.GetString (45940), StringComparison.OrdinalIgnoreCase) == 0
|| string.Compare (name, StringLookup.GetString (45880), StringComparison.OrdinalIgnoreCase) == 0) {
lock (syncRoot) {
if (asciiEncoding == null) {
// Cached in asciiEncoding, the field the AsciiEncoding property also returns, so repeated lookups
// share one instance.
asciiEncoding = new SingleByteEncoding (StringLookup.GetString (45940), 20127, 127);
}
return asciiEncoding;
}
}
}
// Names matched by none of the checks above go to the framework, which throws for names it does
// not know.
return Encoding.GetEncoding (name);
}
public static Encoding GetEncodingByCodePage (int codePage)
{
if (CoreUtilities.HasRuntimeType) {
// Runs the same table search as GetEncodingByName, keyed on the number. For example, a match at
// index 2 returns the encoding built from codePageNames[2] and codePages[2].
for (int index = 0; index < codePages.Length; index++) {
if (codePages [index] == codePage) {
lock (syncRoot) {
if (codePageEncodings == null) {
codePageEncodings = new Encoding [codePages.Length];
}
var encoding = codePageEncodings [index];
if (encoding == null) {
var name = codePageNames [index];
codePage = codePages [index];
encoding = new CodePageEncoding (index, name, codePage);
codePageEncodings [index] = encoding;
}
return encoding;
}
}
}
}
if (CoreUtilities.HasRuntimeType) {
// 20127 maps to the same cached asciiEncoding that the ASCII names return.
if (codePage == 20127) {
lock (syncRoot) {
if (asciiEncoding == null) {
asciiEncoding = new SingleByteEncoding (StringLookup.GetString (45940), codePage, 127);
}
return asciiEncoding;
}
}
}
return Encoding.GetEncoding (codePage);
}
private static byte[] identityBytes;
private static byte[] IdentityBytes {
get {
if (identityBytes == null) {
// Holds every byte value 0 to 255 once, in order; GetEncodingKind decodes it to get the character
// for each byte of a single-byte encoding.
byte[] bytes = new byte[256];
for (int b = 0; b < 256; b++) {
bytes [b] = (byte) b;
}
identityBytes = bytes;
}
return identityBytes;
}
}
internal static bool IsPrintableAscii (string text)
{
if (text == null) {
throw new ArgumentNullException (StringLookup.GetString (26928));
}
// Rejects any character below 32 or at or above 128; an empty string returns true.
for (int b = 0; b < text.Length; b++) {
char c = text [b];
if (c < 32) {
return false;
}
if (text [b] >= 128) {
return false;
}
}
return true;
}
internal static string GetString (Encoding encoding, byte[] data)
{
return GetDisplayString (encoding, data, 0, data.Length);
}
internal static string GetDisplayString (Encoding encoding, byte[] data, int offset, int count)
{
var chars = encoding.GetChars (data, offset, count);
var result = new StringBuilder ();
foreach (var c in chars) {
// escape special characters
if (c == 13) {
result.Append (StringLookup.GetString (45874));
continue;
}
if (c == 10) {
result.Append (StringLookup.GetString (45869));
continue;
}
// ensure that only printable characters are printed
if (c < ' ' || (c >= 127 && c < 160)) {
StringBuilderExtensions.AppendFormatted (result, StringLookup.GetString (45864), (int) c);
continue;
}

result.Append (c);
}

return result.ToString ();
}

internal static bool IsValidUtf8 (byte[] data)
{
int b;
int length = data.Length;
// Counts the bytes still due in the current sequence, lead byte included, since it drops after
// every byte. For C3 A9, C3 sets 2 and drops to 1, then A9 passes the mask and drops to 0.
int remaining = 0; // number of following bytes
for (b = 0; b < length; b++) {
byte n = data [b];
if (remaining == 0) {
if (n < 0x7F) {
remaining = 1;
} else if (n >= 0xC2 && n <= 0xDF) {
// C2 - DF
// We don't allow C0 - C1 because they
// improperly (but not insecurely) allow
// the representation of code points
// 0x7F - 0xFF with two octets rather
// than one 
remaining = 2;
} else if (n >= 0xE0 && n <= 0xEF) {
// E0 - EF
remaining = 3;
} else if (n >= 0xF0 && n <= 0xF4) {
// F0 - F4
// We have to watch out for possible
// representations beyond 0x10FFFF 
remaining = 4;
} else {
return false;
}
} else {
// Continuation bytes must match the bit pattern 10xxxxxx, which the 0xC0 mask checks.
if ((n & 0xC0) != 0x80) {
// 80 - BF 
return false;
}
}
remaining--;
}
// A sequence cut off at the end leaves bytes still due; for example, a lone E0 leaves 2. An empty
// array returns true.
if (remaining != 0) {
return false;
}
return true;
}
internal static bool EndsWithUnicodeNull (byte[] data)
{
int length = data.Length;
if (length < 2) {
return false;
}
if (data [length - 2] == 0) {
return data [length - 1] == 0;
}
return false;
}
internal static bool TryDetectUnicode (byte[] data, out Encoding encoding)
{
int start = 0;
// Only the first 1024 bytes are sampled.
int length = Math.Min (data.Length, 1024);
encoding = null;
if (length < 2) {
return false;
}
// Zero bytes are counted separately at even and odd offsets. UTF-16 text in the ASCII range has a
// zero high byte in each unit, so the side with more zeros shows the byte order.
int half = length / 2;
int evenZeros = 0;
int oddZeros = 0;
bool even = true;
var position = start;
while (position < length) {
if (data [position] == 0) {
if (even) {
evenZeros++;
} else {
oddZeros++;
}
}
position++;
even = !even;
}
double evenRatio = (double) evenZeros / half;
double oddRatio = (double) oddZeros / half;
// Fewer than 5% zeros on both sides means no UTF-16. For 41 00 42 00, length is 4, half is 2 and
// oddZeros is 2, so oddRatio 1.0 beats evenRatio 0 and Unicode is chosen.
if (evenRatio < 0.05 && oddRatio < 0.05) {
return false;
}

// Zeros at even offsets mean the high byte comes first, hence big-endian; equal ratios pick
// little-endian.
if (evenRatio > oddRatio) {
encoding = Encoding.BigEndianUnicode;
} else {
encoding = Encoding.Unicode;
}
return true;
}
internal static bool IsLegacyEncoding (Encoding encoding)
{
if (IsSingleByteEncoding (encoding)) {
return false;
}
var name = encoding.WebName.ToLower (System.Globalization.CultureInfo.InvariantCulture);
// These four multi-byte names, including the one IsUtf8 tests for, are not legacy; every other
// multi-byte encoding is.
if (name == StringLookup.GetString (45931)
|| name == StringLookup.GetString (46047)
|| name == StringLookup.GetString (46041)
|| name == StringLookup.GetString (46031)) {
return false;
}
return true;
}
internal static bool IsUtf8 (Encoding encoding)
{
if (encoding == null) {
throw new ArgumentNullException (StringLookup.GetString (16891));
}
return encoding.WebName.ToLower (System.Globalization.CultureInfo.InvariantCulture) == StringLookup.GetString (45931);
}
internal static bool IsSingleByteEncoding (Encoding encoding)
{
if (encoding == null) {
throw new ArgumentNullException (StringLookup.GetString (16891));
}
return encoding.IsSingleByte;
}
internal static EncodingKind GetEncodingKind (Encoding encoding, char[] chars)
{
if (IsSingleByteEncoding (encoding)) {
// Fills chars with the character for each byte value 0 to 255, so chars must hold at least 256
// elements; no other kind writes to chars.
encoding.GetChars (IdentityBytes, 0, 256, chars, 0);
return EncodingKind.SingleByte;
}
// Compared by WebName, so any UTF-8 instance matches whatever its byte-order-mark setting.
if (encoding.WebName == Encoding.UTF8.WebName) {
return EncodingKind.Utf8;
}
return EncodingKind.MultiByte;
}
}
