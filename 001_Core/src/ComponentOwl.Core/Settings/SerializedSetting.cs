/// <summary>
/// Immutable value-compared pair of a serialized setting string and its System.Configuration
/// serialization format, with a shared Default of an empty string and ProviderSpecific.
/// </summary>
internal struct SerializedSetting : System.IEquatable<SerializedSetting>
{
    /// <summary>
    /// Any instance with an empty Value and ProviderSpecific counts as default. A
    /// default-constructed struct has a null Value, so it does not.
    /// </summary>
    public bool IsDefault { get { return Equals(Default); } }
    public System.Configuration.SettingsSerializeAs SerializeAs { get { return serializeAs; } }
    public string Value { get { return value; } }

    public SerializedSetting(string value, System.Configuration.SettingsSerializeAs serializeAs)
    {
        this.value = value;
        this.serializeAs = serializeAs;
    }

    public static readonly SerializedSetting Default;
    static SerializedSetting()
    {
        Default = new SerializedSetting(string.Empty, System.Configuration.SettingsSerializeAs.ProviderSpecific);
    }
    readonly System.Configuration.SettingsSerializeAs serializeAs;
    readonly string value;
    public static bool operator ==(SerializedSetting settingA, SerializedSetting settingB)
    {
        return settingA.Equals(settingB);
    }

    public static bool operator !=(SerializedSetting settingA, SerializedSetting settingB)
    {
        return !settingA.Equals(settingB);
    }

    public bool Equals(SerializedSetting setting)
    {
        // Two null values match, but null and an empty string do not. Non-null strings are
        // compared ordinally and case-sensitively.
        if (Value != null ? !Value.Equals(setting.Value) : setting.Value != null)
            return false;
        return SerializeAs.Equals(setting.SerializeAs);
    }

    public override bool Equals(object obj)
    {
        // Boxed values of any other type return false.
        if (obj == null || !(obj is SerializedSetting))
            return false;
        return Equals((SerializedSetting)obj);
    }

    public override int GetHashCode()
    {
        // A null Value contributes 0, which matches Equals treating two nulls as equal.
        return (Value != null ? Value.GetHashCode() : 0) ^ SerializeAs.GetHashCode();
    }
}
