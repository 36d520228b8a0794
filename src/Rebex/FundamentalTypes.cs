/*
 * Declares a log writer contract, a serializable-object contract and the log levels, all in the
 * Rebex namespace.
 */
namespace Rebex
{
	public interface ILogWriter
	{
		LogLevel Level { get; set; }

		void Write(LogLevel level, System.Type objectType, int objectId, string area, string message);
		/// <summary>
		/// The buffer, offset and count add a byte range to the message.
		/// </summary>
		void Write(LogLevel level, System.Type objectType, int objectId, string area, string message, byte[] buffer, int offset, int count);
	}
	internal interface ISafeSerializable : System.Runtime.Serialization.IDeserializationCallback
	{
		void LoadFrom(Rebex.SafeSerializer serializer);

		void SaveTo(Rebex.SafeSerializer serializer);
	}

	public enum LogLevel
	{
		Verbose = 10,
		Debug = 20,
		Info = 30,
		Error = 40,
		/// <summary>
		/// Off is int.MaxValue, above every other level.
		/// </summary>
		Off = 2147483647
	}
}
