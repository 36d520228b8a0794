/*
 * Starts and stops the listeners that ListenOn registered, with all state changes made under
 * syncRoot. Start resolves the license, marks the server started, freezes the private key
 * collection and requires at least one key and one binding before starting each listener. If
 * anything throws before all listeners have started, the finally block restarts the rollback: it
 * unbinds listeners that are running, clears isStarted and unfreezes the keys. Stop unbinds every
 * listener and unfreezes the keys so the configuration can change before the next Start.
 */
using System;
using System.Net.Sockets;

using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex;



public partial class ServerHost : IDisposable
{
	/// <summary>
	/// Starts the server.
	/// You can stop the server using the <see cref="Stop"/> method.
	/// </summary>
	public void Start()
	{
		try
		{
			LicenseValidator.ResolveLicense(ProfileFactory.CreateDefaultProfile());
		}
		catch (ConfigurationException ex)
		{
			// Configuration errors from license resolution reach the caller as
			// InvalidOperationException with the same message.
			throw new InvalidOperationException(ex.Message);
		}

		bool allStarted;

		lock (syncRoot)
		{
			ThrowIfDisposed();

			if (isStarted)
			{
				throw new InvalidOperationException("Server already started.");
			}

			allStarted = false;

			try
			{
				// The flag and the read-only keys are set before the checks, because the finally
				// block restores both whenever allStarted is still false.
				isStarted = true;
				privateKeys.IsReadOnly = true;

				if (privateKeys.Count == 0)
				{
					throw new InvalidOperationException("No SSH user is configured.");
				}

				if (bindings.Count == 0)
				{
					throw new InvalidOperationException("No user account is configured. Use \'AddUser()\' or set SftpServer.Settings.Accounts.");
				}

				WriteLog(LogLevel.Info, "starting server");


				foreach (ConnectionListener p in listeners.Values)
				{
					StartEndPoint(p);
				}
				allStarted = true;
				WriteLog(LogLevel.Info, "server started");
			}
			finally
			{
				// This runs for every exception in the try block, including the key and binding
				// checks, so a failed Start leaves the server stopped and the keys editable.
				if (!allStarted)
				{
					foreach (ConnectionListener listener in listeners.Values)
					{
						if (!listener.IsListening)
						{
							continue;
						}

						RemoveHostEndPoint(listener);
					}

					isStarted = false;
					privateKeys.IsReadOnly = false;
				}
			}
		}
	}

	/// <summary>
	/// Stops the server (after calling 'Start').
	/// </summary>
	public void Stop()
	{
		lock (syncRoot)
		{
			ThrowIfDisposed();

			if (!isStarted)
			{
				throw new InvalidOperationException("Server is not running.");
			}

			WriteLog(LogLevel.Info, "stopping server");

			foreach (ConnectionListener listener in listeners.Values)
			{
				RemoveHostEndPoint(listener);
			}

			if (options.EnableCompression == false)
			{
				foreach (ThreadSession session in sessions)
				{
					session.Close();
				}
			}

			isStarted = false;
			privateKeys.IsReadOnly = false;

			WriteLog(LogLevel.Info, "server stopped");
		}
	}

	void StartEndPoint(ConnectionListener listener)
	{
		// ListenOn also calls this for an endpoint added while the server is already running.
		listener.StartListening();
		WriteLogFormat(LogLevel.Info, "bound to {0}", listener.LocalEndPoint);
	}

}
