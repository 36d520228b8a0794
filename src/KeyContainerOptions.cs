/*
 * Holds the container name, machine flag and provider kind used to build key-container flags.
 * Without arguments the name is a fresh GUID, and the shorter constructors give a non-machine key.
 */
using System;

internal class KeyContainerOptions
{
	public KeyContainerOptions()
		: this(Guid.NewGuid().ToString())
	{
	}

	public KeyContainerOptions(string containerName)
		: this(containerName, false, SshKeyKind.User)
	{
	}

	public KeyContainerOptions(string containerName, SshKeyKind providerKind)
		: this(containerName, false, providerKind)
	{
	}

	public KeyContainerOptions(string containerName, bool isMachineKey, SshKeyKind providerKind)
	{
		ContainerName = containerName;
		IsMachineKey = isMachineKey;
		ProviderKind = providerKind;
	}

	public string ContainerName { get; private set; }

	public bool IsMachineKey { get; private set; }

	public SshKeyKind ProviderKind { get; set; }

	public bool UsesEcdsaProvider
	{
		get
		{
			return ProviderKind == SshKeyKind.Machine;
		}
	}

	/// <summary>
	/// Each setting adds its own bit: IsMachineKey gives 512 and a Machine provider kind gives 32,
	/// so both together give 544.
	/// </summary>
	public uint BuildKeyFlags()
	{
		uint flags = 0;
		if (IsMachineKey)
		{
			flags |= 512u;
		}
		if (ProviderKind == SshKeyKind.Machine)
		{
			flags |= 32u;
		}
		return flags;
	}
}
