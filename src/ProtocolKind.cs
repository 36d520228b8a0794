/*
 * Defines an on/off toggle, protocol kinds numbered from 1 whose DescriptionAttribute text serves
 * as a display name, and a cloneable client options interface with settable flags and sub-options
 * for credentials, proxy, timeouts and certificates.
 */
using System;

internal enum Toggle {
	Off = 0,
	On = 1,
}

internal enum ProtocolKind {
	[System.ComponentModel.DescriptionAttribute("FTP")]
	Ftp = 1,

	[System.ComponentModel.DescriptionAttribute("FTP/SSL implicit")]
	FtpsImplicit = 2,

	[System.ComponentModel.DescriptionAttribute("FTP/SSL explicit")]
	FtpsExplicit = 3,

	[System.ComponentModel.DescriptionAttribute("SFTP")]
	Sftp = 4,
}

internal interface IClientOptions : System.ICloneable {
	bool Verbose {
		get;
		set;
	}

	Level2 Credentials {
		get;
		set;
	}

	Phase Proxy {
		get;
		set;
	}

	Options Timeouts {
		get;
		set;
	}

	ConnectionState Certificates {
		get;
		set;
	}

	bool UseCompression {
		get;
		set;
	}

	bool UseKeepAlive {
		get;
		set;
	}

	bool IgnoreCertErrors {
		get;
		set;
	}

	bool AllowAutoRedirect {
		get;
		set;
	}
}
