/*
 * Same shape as INotifyCompletion: one method that takes a continuation Action.
 */
using System;

internal interface IActionQueue
{
	void OnCompleted(Action continuation);
}
