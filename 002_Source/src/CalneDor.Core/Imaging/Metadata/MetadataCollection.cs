using System.Collections;
using System.Collections.Generic;

namespace CalneDor.Core.Imaging.Metadata
{
	/// <summary>
	/// The metadata tags of a picture file, one a key.
	/// </summary>
	public sealed class MetadataCollection : IEnumerable<MetadataTag>
	{
		/// <summary>
		/// Keyed by tag key, so a file holds at most one tag of each key.
		/// </summary>
		private readonly Dictionary<TagKey, MetadataTag> tags = new Dictionary<TagKey, MetadataTag>();

		public bool ContainsTag(TagKey key)
		{
			return tags.ContainsKey(key);
		}

		/// <summary>
		/// Adds the tag, replacing the one of the same key.
		/// </summary>
		public void SetTag(MetadataTag tag)
		{
			Checks.CheckNotNull(tag, "tag");
			tags[tag.Key] = tag;
		}

		/// <summary>
		/// Gets the value of the key's tag, or <c>null</c> when there is none.
		/// </summary>
		public object GetTagValue(TagKey key)
		{
			MetadataTag tag;
			// A null result always means the key is absent, because MetadataTag rejects null
			// values.
			return tags.TryGetValue(key, out tag) ? tag.Value : null;
		}

		public IEnumerator<MetadataTag> GetEnumerator()
		{
			return tags.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
