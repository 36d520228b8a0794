using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Result of certificate chain validation.
	/// </summary>
	public class ValidationResult
	{
		private bool _valid;
		private ValidationStatus _status;
		private int _nativeErrorCode;

		internal ValidationResult(bool valid, ValidationStatus status, int nativeErrorCode)
		{
			_valid = valid;
			_status = status;
			_nativeErrorCode = nativeErrorCode;
		}

		/// <summary>
		/// Gets a value indicating whether the chain is valid.
		/// </summary>
		public bool Valid
		{
			get { return _valid; }
		}

		/// <summary>
		/// Gets the problems found.
		/// </summary>
		public ValidationStatus Status
		{
			get { return _status; }
		}

		/// <summary>
		/// Gets the error code reported by the platform, or 0.
		/// </summary>
		public int NativeErrorCode
		{
			get { return _nativeErrorCode; }
		}

		/// <summary>
		/// Adds status bits; the result stays valid only while both it and <paramref name="valid"/> are.
		/// </summary>
		internal void Update(bool valid, long status)
		{
			_valid = _valid && valid;
			_status |= (ValidationStatus)status;
		}
	}
}
