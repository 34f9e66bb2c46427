namespace CalneDor.Core.Imaging.Metadata
{
	/// <summary>
	/// A metadata value of a picture file under its key.
	/// </summary>
	public sealed class MetadataTag
	{
		private readonly TagKey key;
		private readonly object value;

		public TagKey Key
		{
			get { return key; }
		}

		public object Value
		{
			get { return value; }
		}

		public MetadataTag(TagKey key, object value)
		{
			// Every tag has a real key and a non-null value, so the collection never stores an
			// empty placeholder.
			Checks.CheckNotEqual(key, TagKey.Undefined, "key", "TagKey.Undefined");
			Checks.CheckNotNull(value, "value");
			this.key = key;
			this.value = value;
		}
	}
}
