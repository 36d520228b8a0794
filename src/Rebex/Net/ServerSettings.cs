using System;
using System.ComponentModel;

namespace Rebex.Net
{
	/// <summary>
	/// A collection of parameters to configure a server instance.
	/// </summary>
	public class ServerSettings : IPropertyStore
	{
		/// <summary>
		/// Used only as the initial ListenPort; it is well inside the 1–65535 range the setter
		/// enforces.
		/// </summary>
		private const int default_listen_port = 16;

		private long connection_window_size;
		private int idle_timeout_seconds;
		private int read_timeout_seconds;
		private int write_timeout_seconds;
		private int listen_port;
		private System.Nullable<int> max_request_body_size;
		private System.Nullable<int> max_response_body_size;
		private bool non_zero_initial_window_size;

		private FileAttributesFlags mode;
		private int max_concurrent_requests;
		private string server_name;
		private bool enable_compression;
		private bool enable_diagnostics;
		private bool use_legacy_limits;
		private int retry_count;
		private int rekey_interval_seconds;
		private int keep_alive_interval;
		private bool use_data_time_for_keep_alive;
		private bool server_side;

		internal ServerSettings()
		{
			this.Mode = FileAttributesFlags.Password;
			this.MaxConcurrentRequests = 8;
			this.ServerName = null;
			this.EnableCompression = false;

			// 1024 * 1024 * 1024 = 1073741824 bytes (1 GB); it fits in int, but the long field
			// also allows larger values.
			this.connection_window_size = 1024 * 1024 * 1024;
			// 60 * 60 * 24 = 86400 seconds, one day.
			this.idle_timeout_seconds = 60 * 60 * 24;
			this.listen_port = default_listen_port;
		}


		#region Member Properties

		object IPropertyStore.GetProperty(string key)
		{
			// Only one key is supported; any other key, or a null key, throws.
			if (key != null && key == StringLookup.GetString(115396))
				return this.NonZeroInitialWindowSizeEnabled;

			throw new System.InvalidOperationException(StringLookup.GetString(31491));
		}

		void IPropertyStore.SetProperty(string key, object value)
		{
			// A value that is not a bool is rejected with the same exception as an unknown key.
			if (key != null && key == StringLookup.GetString(115396) && value is bool)
			{
				this.NonZeroInitialWindowSizeEnabled = (bool)value;
				return;
			}

			throw new System.InvalidOperationException(StringLookup.GetString(31491));
		}


		/// <summary>
		///   Gets or sets a value indicating whether a non-zero initial window size is used.
		/// </summary>
		internal bool NonZeroInitialWindowSizeEnabled
		{
			get { return this.non_zero_initial_window_size; }
			private set { this.non_zero_initial_window_size = value; }
		}


		/// <summary>
		///   Gets or sets the mode.
		/// </summary>
		public FileAttributesFlags Mode
		{
			get { return this.mode; }
			set { this.mode = value; }
		}


		/// <summary>
		///   Gets or sets the maximum number of concurrent requests.
		/// </summary>
		/// <remarks>The default value is 8.</remarks>
		public int MaxConcurrentRequests
		{
			get { return this.max_concurrent_requests; }
			set { this.max_concurrent_requests = value; }
		}


		/// <summary>
		///   Gets or sets the name identifying the server.
		/// </summary>
		/// <value>The default value is <c>null</c>.</value>
		public string ServerName
		{
			get { return this.server_name; }
			set { this.server_name = value; }
		}


		/// <summary>
		///   Gets or sets a value indicating whether compression is enabled.
		/// </summary>
		public bool EnableCompression
		{
			get { return this.enable_compression; }
			set { this.enable_compression = value; }
		}


		/// <summary>
		///   Gets or sets the connection window size in bytes.
		/// </summary>
		/// <remarks>The default value is 1 GB. The minimum is 16 MB; zero or <c>-</c>1 are also accepted.</remarks>
		public long ConnectionWindowSize
		{
			get { return this.connection_window_size; }
			set
			{
				// 1024 * 1024 * 16 = 16777216; any smaller value except the sentinels 0 and -1 is
				// refused, so those two stay usable as special settings.
				if (value < 1024 * 1024 * 16 && value != 0 && value != -1)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(128042));

				this.connection_window_size = value;
			}
		}


		/// <summary>
		/// Gets or sets the idle timeout in seconds.
		/// </summary>
		/// <remarks>The default value is 86400 (one day). The minimum is 300; zero or <c>-</c>1 are also accepted.</remarks>
		public int IdleTimeoutSeconds
		{
			get { return this.idle_timeout_seconds; }
			set
			{
				// Values from 1 to 299 and values below -1 throw; 0 and -1 pass as sentinels.
				if (value < 300 && value != 0 && value != -1)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(128042));

				this.idle_timeout_seconds = value;
			}
		}


		/// <summary>
		/// Gets or sets the read timeout in seconds.
		/// </summary>
		/// <remarks>The minimum is 30; zero or <c>-</c>1 are also accepted.</remarks>
		public int ReadTimeoutSeconds
		{
			get { return this.read_timeout_seconds; }
			set
			{
				// The read and write timeouts keep the same 30-second floor; change them together.
				if (value < 30 && value != 0 && value != -1)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(128042));

				this.read_timeout_seconds = value;
			}
		}


		/// <summary>
		/// Gets or sets the write timeout in seconds.
		/// </summary>
		/// <remarks>The minimum is 30; zero or <c>-</c>1 are also accepted.</remarks>
		public int WriteTimeoutSeconds
		{
			get { return this.write_timeout_seconds; }
			set
			{
				if (value < 30 && value != 0 && value != -1)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(128042));

				this.write_timeout_seconds = value;
			}
		}


		/// <summary>
		///   Gets or sets a value indicating whether diagnostics are enabled.
		/// </summary>
		public bool EnableDiagnostics
		{
			get { return this.enable_diagnostics; }
			set { this.enable_diagnostics = value; }
		}


		/// <summary>
		/// Gets or sets the port to listen on.
		/// </summary>
		/// <value>Ranging from 1 to 65535.</value>
		public int ListenPort
		{
			get { return this.listen_port; }
			set
			{
				if (value < 1 || value > 65535)
					throw ExceptionFactory.ArgumentOutOfRange(StringLookup.GetString(26928), value, StringLookup.GetString(8343));

				this.listen_port = value;
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether legacy limits are used.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[Browsable(false)]
		public bool UseLegacyLimits
		{
			get { return this.use_legacy_limits; }
			set { this.use_legacy_limits = value; }
		}


		/// <summary>
		/// Gets or sets the maximum request body size.
		/// </summary>
		/// <remarks>
		/// When not set and legacy limits are used, 1048576 is returned.
		/// </remarks>
		public System.Nullable<int> MaxRequestBodySize
		{
			get
			{
				if (this.max_request_body_size.HasValue)
					return this.max_request_body_size;
				// A value set explicitly always wins; legacy mode only supplies 1048576 (1024 *
				// 1024) when none is set, otherwise null means no value.
				if (this.UseLegacyLimits)
					return 1024 * 1024;
				return this.max_request_body_size;
			}
			set { this.max_request_body_size = value; }
		}


		/// <summary>
		/// Gets or sets the maximum response body size.
		/// </summary>
		/// <remarks>
		/// When not set and legacy limits are used, 1048576 is returned.
		/// </remarks>
		public System.Nullable<int> MaxResponseBodySize
		{
			get
			{
				if (this.max_response_body_size.HasValue)
					return this.max_response_body_size;
				// Same fallback as MaxRequestBodySize: an explicit value first, then 1048576 in
				// legacy mode, else null.
				if (this.UseLegacyLimits)
					return 1024 * 1024;
				return this.max_response_body_size;
			}
			set { this.max_response_body_size = value; }
		}


		/// <summary>
		/// Gets or sets the number of sign-in tries a client gets.
		/// </summary>
		/// <remarks>Zero or less means no limit.</remarks>
		public int RetryCount
		{
			get { return this.retry_count; }
			set { this.retry_count = value; }
		}


		/// <summary>
		/// Gets or sets the time in seconds after which keys are exchanged again.
		/// </summary>
		/// <remarks>Values below 10 turn it off.</remarks>
		public int RekeyIntervalSeconds
		{
			get { return this.rekey_interval_seconds; }
			set { this.rekey_interval_seconds = value; }
		}


		/// <summary>
		/// Gets or sets the time in seconds without traffic after which a keep-alive is sent.
		/// </summary>
		/// <remarks>Values below 10 turn it off.</remarks>
		public int KeepAliveInterval
		{
			get { return this.keep_alive_interval; }
			set { this.keep_alive_interval = value; }
		}


		/// <summary>
		/// Gets or sets a value indicating whether only received data counts as traffic for the
		/// keep-alive.
		/// </summary>
		public bool UseDataTimeForKeepAlive
		{
			get { return this.use_data_time_for_keep_alive; }
			set { this.use_data_time_for_keep_alive = value; }
		}


		/// <summary>
		/// Gets or sets the server side flag passed on to each connection.
		/// </summary>
		public bool ServerSide
		{
			get { return this.server_side; }
			set { this.server_side = value; }
		}

		#endregion
	}
}
