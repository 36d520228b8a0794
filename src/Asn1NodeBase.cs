/// <summary>
/// Marks nodes that gather an element's raw encoding: the decoder passes them every header byte
/// as well as the content, and reads a constructed element under them as one flat byte run.
/// </summary>
internal abstract class Asn1NodeBase
{
}
