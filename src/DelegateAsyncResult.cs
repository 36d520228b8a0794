using System;
using System.Collections.Generic;
using System.Collections;
using System.Security;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

#if !SILVERLIGHT
	/// <summary>
	/// Auxiliary class for asynchronous methods.
	/// </summary>
	/// <remarks>
	/// This FxCop warning is suppressed because exceptions are not thrown but passed to the caller via
	/// <c>IAsyncResult</c>. This is standard behavior and user is not expected to handle exceptions in his own catch section.
    /// </remarks>
    [SuppressMessage("Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exceptions are passed to IAsyncResult.")]
    internal class DelegateAsyncResult : IAsyncResult
    {
		private bool isSynchronous;
		private AsyncInvoker method;
		private object obj;
		private Enum methodId;
		private object[] arguments;

		private object argument;

		private AsyncCallback callback;
		private object state;

		private object result;
		private System.Exception exception;

		private System.Threading.ManualResetEvent waitHandle;
		private int managedThreadId;

		/// <summary>
		/// Initializes a new instance of the <see cref="DelegateAsyncResult"/> class.
		/// </summary>
		public DelegateAsyncResult(bool isSynchronous, AsyncInvoker method, object obj, Enum methodId, object tag, AsyncCallback callback, object state, object[] arguments)
		{
			this.isSynchronous = isSynchronous;
			this.method = method;
			this.obj = obj;
			this.argument = tag;
			this.methodId = methodId;
			this.arguments = arguments;
			this.callback = callback;
			this.state = state;
			this.waitHandle = new ManualResetEvent(false);
		}

		/// <summary>
		/// Gets a value indicating whether the invocation was requested as synchronous.
		/// </summary>
		public bool IsSynchronous
		{
			get { return this.isSynchronous; }
		}

		private bool isCompleted;

		/// <summary>
		/// Gets a value indicating whether the asynchronous invocation has completed.
		/// </summary>
		bool IAsyncResult.IsCompleted
		{
			get { return this.isCompleted; }
		}

		/// <summary>
		/// Always returns <c>false</c>; the invocation runs on a thread pool thread.
		/// </summary>
		bool IAsyncResult.CompletedSynchronously
		{
			get { return false; }
		}

		/// <summary>
		/// Gets the method identifier that will be passed to the method body.
		/// </summary>
		public Enum Mode
		{
			get { return this.methodId; }
		}

		/// <summary>
		/// Gets the user-defined tag associated with the invocation.
		/// </summary>
		public object Tag
		{
			get { return this.argument; }
		}

		/// <summary>
		/// Returns the result of the asynchronous invocation.
		/// </summary>
		/// <returns>The result of the asynchronous invocation.</returns>
		public object Result
		{
			get { return this.result; }
		}

		/// <summary>
		/// Gets the exception that might have occurred during the asynchronous invocation.
		/// </summary>
		public System.Exception Error
		{
			get { return this.exception; }
		}

		/// <summary>
		/// Gets the identifier of the thread that executed the invocation.
		/// </summary>
		public int Status
		{
			get { return this.managedThreadId; }
		}

		/// <summary>
		/// Gets a user-defined object that qualifies or contains information about an asynchronous invocation.
		/// </summary>
		object IAsyncResult.AsyncState
		{
			get { return this.state; }
		}

		/// <summary>
		/// Gets a handle that is signaled when the invocation completes.
		/// </summary>
		WaitHandle IAsyncResult.AsyncWaitHandle
		{
			get { return this.waitHandle; }
		}

		/// <summary>
		/// Runs invocation in threadpool thread.
		/// </summary>
		public void Queue()
		{
			if (!ThreadPoolQueue.QueueWorkItem(new WaitCallback(DoAsyncInvoke)))
			{
				throw new NotSupportedException("Cannot create another thread.");
			}
		}

		/// <summary>
		/// Method is set to IAsyncResult.Completed.
		/// </summary>
		/// <param name="ar"></param>
		private void OnAsyncInvokeCompleted(IAsyncResult ar)
		{
			this.callback(this);
		}

		private void DoAsyncInvoke(object asyncResult)
		{
			this.managedThreadId = CoreUtilities.CurrentThreadId;

			try
			{
				this.result = this.method(this.obj, this.methodId, this.arguments);
			}
			catch (Exception ex)
			{
				// store exception
				this.exception = ex;
			}

			this.isCompleted = true;
			this.waitHandle.Set();

			if (this.callback != null)
			{
				// call callback method
				this.callback(this);
			}
		}

		/// <summary>
		/// Validates the result and waits until the invocation has completed.
		/// </summary>
		public static DelegateAsyncResult EndInvoke(IAsyncResult asyncResult, object obj, string method, Enum[] methodIds)
		{
			// check if we've been passed a DelegateAsyncResult
			DelegateAsyncResult asyncInvoker = asyncResult as DelegateAsyncResult;

			if ((asyncInvoker == null) ||
				(asyncInvoker.obj != obj) ||
				(Array.IndexOf(methodIds, asyncInvoker.methodId) < 0))
			{
				if (method == null)
					method = "(unknown method)";

				throw new ArgumentException(StringUtilities.Format("Specified ticket {0} was not called by {1}.", method), "result");
			}

			// wait for finish
			if (!asyncInvoker.waitHandle.WaitOne())
			{
				throw new NotSupportedException("Unable to block thread execution.");
			}

			return asyncInvoker;
		}

		/// <summary>
		/// Represents the method body that is invoked asynchronously.
		/// </summary>
		public delegate object AsyncInvoker(object target, Enum methodId, object[] arguments);
	}
#endif
