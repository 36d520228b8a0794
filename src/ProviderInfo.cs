/// <summary>
/// Immutable record describing a provider: its flags, display name, ordinal, location, description
/// and a Stage value. Every setter is private, so all of them are fixed once in the constructor.
/// ToString returns the display name, so a list of providers shows that name directly.
/// </summary>
internal class ProviderInfo
    {
		public System.Reflection.Assembly Assembly
		{
			get
			{
				return this.assembly;
			}
			private set
			{
				this.assembly = value;
			}
		}

		public Feature Flags
		{
			get
			{
				return this.flags;
			}
			private set
			{
				this.flags = value;
			}
		}

		public string Name
		{
			get
			{
				return this.name;
			}
			private set
			{
				this.name = value;
			}
		}

		public int Ordinal
		{
			get
			{
				return this.ordinal;
			}
			private set
			{
				this.ordinal = value;
			}
		}

		public string Location
		{
			get
			{
				return this.location;
			}
			private set
			{
				this.location = value;
			}
		}

		public string Description
		{
			get
			{
				return this.description;
			}
			private set
			{
				this.description = value;
			}
		}

		public Stage Features
		{
			get
			{
				return this.features;
			}
			private set
			{
				this.features = value;
			}
		}

		public ProviderInfo(Feature flags, string name, int ordinal, string location, string description, Stage features)
		{
			// The calling assembly is captured only outside a browser host; in a browser host
			// Assembly stays null, so readers must allow for null.
			if (!CoreUtilities.IsBrowserHost)
			{
				this.Assembly = System.Reflection.Assembly.GetCallingAssembly();
			}
			this.Flags = flags;
			// The stored name is the given name with a looked-up string in front of it, and
			// ToString returns this prefixed form.
			this.Name = StringLookup.GetString(91174) + name;
			this.Location = location;
			this.Description = description;
			this.Features = features;
			this.Ordinal = ordinal;
		}

		public override string ToString()
		{
			return this.Name;
		}


		private System.Reflection.Assembly assembly;
		private Feature flags;
		private string name;
		private int ordinal;
		private string location;
		private string description;
		private Stage features;
	}
