internal struct SerializedSetting : System.IEquatable<SerializedSetting>
{
    public bool IsDefault { get { return Equals(Default); } }
    public System.Configuration.SettingsSerializeAs SerializeAs { get { return serializeAs; } }
    public string Name { get { return name; } }

    public SerializedSetting(string name, System.Configuration.SettingsSerializeAs serializeAs)
    {
        this.name = name;
        this.serializeAs = serializeAs;
    }

    public static readonly SerializedSetting Default;
    static SerializedSetting()
    {
        Default = new SerializedSetting(string.Empty, System.Configuration.SettingsSerializeAs.ProviderSpecific);
    }
    readonly System.Configuration.SettingsSerializeAs serializeAs;
    readonly string name;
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
        if (Name != null ? !Name.Equals(setting.Name) : setting.Name != null)
            return false;
        return SerializeAs.Equals(setting.SerializeAs);
    }

    public override bool Equals(object obj)
    {
        if (obj == null || !(obj is SerializedSetting))
            return false;
        return Equals((SerializedSetting)obj);
    }

    public override int GetHashCode()
    {
        return (Name != null ? Name.GetHashCode() : 0) ^ SerializeAs.GetHashCode();
    }
}
