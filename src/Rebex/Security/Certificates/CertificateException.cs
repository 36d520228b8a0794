using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Thrown when there is a general error with a X509 certificate.
	/// </summary>
	[Serializable]
	internal class CertificateException : CryptographicException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class with serialized data.
		/// </summary>
		/// <param name="info">A <see cref="SerializationInfo"/> object that contains the property bag of the current exception.</param>
		/// <param name="context">A <see cref="StreamingContext"/> object that contains source and designation information about the serialized stream.</param>
		public CertificateException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class with a specified value for <see cref="Exception.Message"/>.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public CertificateException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class with a specified value for <see cref="Exception.Message"/>
		/// and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception. If the innerException parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
		public CertificateException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
