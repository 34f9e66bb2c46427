/*
 * Immutable pair of a setting's string value and its SettingsSerializeAs mode; two settings are
 * equal only when both parts match.
 */
using System;
using System.Configuration;

namespace ComponentOwl.Core.Settings
{
	internal struct Setting : IEquatable<Setting>
	{
		#region Constructors

		public Setting(String value, SettingsSerializeAs serializeAs)
		{
			this.value = value;
			this.serializeAs = serializeAs;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Empty uses ProviderSpecific, so an empty string with another mode is not empty, and
		/// default(Setting), whose value is null, is not empty either.
		/// </summary>
		public static readonly Setting Empty = new Setting(String.Empty, SettingsSerializeAs.ProviderSpecific);

		public bool IsEmpty
		{
			get { return Equals(Empty); }
		}

		public SettingsSerializeAs SerializeAs
		{
			get { return this.serializeAs; }
		}

		public String Value
		{
			get { return value; }
		}

		#endregion

		#region Public Methods and Operators

		public static Boolean operator ==(Setting settingA, Setting settingB)
		{
			return settingA.Equals(settingB);
		}

		public static Boolean operator !=(Setting settingA, Setting settingB)
		{
			return !settingA.Equals(settingB);
		}

		public Boolean Equals(Setting setting)
		{
			// Two null values count as equal, but null against non-null does not; this check also
			// keeps the next line from calling Equals on null.
			if ((Value == null) != (setting.Value == null))
			{
				return false;
			}
			if ((Value != null) && (!Value.Equals(setting.Value)))
			{
				return false;
			}
			if (!SerializeAs.Equals(setting.SerializeAs))
			{
				return false;
			}
			return true;
		}

		public override Boolean Equals(Object obj)
		{
			if (obj == null)
			{
				return false;
			}
			if (!(obj is Setting))
			{
				return false;
			}
			return Equals((Setting)obj);
		}

		public override int GetHashCode()
		{
			// A null value hashes as 0, so equal settings always get equal hashes.
			return (Value == null ? 0 : Value.GetHashCode()) ^ SerializeAs.GetHashCode();
		}

		#endregion

		#region Fields

		private readonly SettingsSerializeAs serializeAs;

		private readonly String value;

		#endregion
	}
}
