/*
 * Accumulates the outcome of signature checks by OR-ing bit flags into one field and certificate
 * validation status into another. Nothing here ever clears either field.
 */
using System;
using Rebex.Security.Certificates;

internal class ValidationState
{
	private SignatureValidationStatus _flags;
	private ValidationStatus _status;

	public SignatureValidationStatus Flags
	{
		get{return _flags;}
	}

	public ValidationStatus Status
	{
		get{return _status;}
	}

	public bool IsEmpty
	{
		// Only the signature flags count: a state that holds status bits but no flags still
		// reports empty.
		get{return _flags==0;}
	}

	internal void AddFlag(SignatureValidationStatus flag)
	{
		_flags|=flag;
	}

	internal void Merge(ValidationState other)
	{
		_flags|=other._flags;
		_status|=other._status;
	}

	internal void AddResult(ValidationResult result)
	{
		_status|=result.Status;
		// Any failed certificate result marks the signature Invalid as well as adding its status
		// bits.
		if(!result.Valid)
		{
			_flags|=SignatureValidationStatus.Invalid;
		}
	}

	internal ValidationState()
	{
	}
}
