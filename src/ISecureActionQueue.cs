/*
 * Extends IActionQueue with a SecurityCritical UnsafeOnCompleted, the ICriticalNotifyCompletion
 * shape.
 */
using System;
using System.Security;

internal interface ISecureActionQueue : IActionQueue
{
	[SecurityCritical]
	void UnsafeOnCompleted(Action continuation);
}
