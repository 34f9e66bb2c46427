/*
 * Builds two lookup tables from one fixed list of EXIF rows when the class is first used. One maps
 * a raw tag id string, formed from the tag's group and decimal number, to a RawTranslationItem
 * carrying the tag key. The other maps each tag key to the type its values have. Both tables are
 * public and filled only by the static constructor. A reader of raw tags turns group and number
 * into the id with GetRawTranslationItemId, looks that id up, and then finds the value type by
 * key.
 */
using System.Collections.Generic;

namespace CalneDor.Core.Imaging.Metadata
{
	/// <summary>
	/// The table that turns raw EXIF tags (group and numeric id) into the tag keys and types of
	/// <see cref="TagKey"/>; the EXIF tags of IFD0 and of the EXIF sub-IFD share the ExifIfd group.
	/// </summary>
	internal static class MetadataTranslation
	{
		/// <summary>
		/// The type of the values of a tag key.
		/// </summary>
		internal sealed class MetadataTranslationItem
		{
			/// <summary>
			/// Filled once per key by the static constructor; the fields stay writable.
			/// </summary>
			public TagKey Key;
			public TagType Type;
		}

		/// <summary>
		/// One row of the table: the raw group and numeric id a tag is read under, and the key and
		/// value type it is translated to.
		/// </summary>
		private struct Entry
		{
			/// <summary>
			/// Group and Id together identify the raw tag; the same number in another group would
			/// be a different row.
			/// </summary>
			public readonly RawTagGroup Group;
			public readonly int Id;
			public readonly TagKey Key;
			public readonly TagType Type;

			public Entry(RawTagGroup group, int id, TagKey key, TagType type)
			{
				Group = group;
				Id = id;
				Key = key;
				Type = type;
			}
		}

		/// <summary>
		/// Ids are written in hex here but turned into decimal strings for the lookup, so 0x010F is
		/// stored as ExifIfd:271. Each group and id pair must be unique, because the raw table is
		/// filled with Add; a repeated pair would make the static constructor throw, and every
		/// later use of the class would fail.
		/// </summary>
		private static readonly Entry[] entries =
		{
			new Entry(RawTagGroup.ExifIfd, 0x010D, TagKey.DocumentName, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x010E, TagKey.Description, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x010F, TagKey.Make, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x0110, TagKey.Model, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x0112, TagKey.Orientation, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x011A, TagKey.XResolution, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x011B, TagKey.YResolution, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x0128, TagKey.ResolutionUnit, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x0131, TagKey.Software, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x0132, TagKey.DateTimeModified, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x013B, TagKey.Creator, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x013C, TagKey.HostComputer, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x8298, TagKey.Copyright, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x829A, TagKey.ExposureTime, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x829D, TagKey.FNumber, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x8822, TagKey.ExposureProgram, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8827, TagKey.Iso, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8830, TagKey.SensitivityType, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8831, TagKey.StandardOutputSensitivity, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8832, TagKey.RecommendedExposureIndex, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8833, TagKey.IsoSpeed, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8834, TagKey.IsoSpeedLatitudeyyy, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x8835, TagKey.IsoSpeedLatitudezzz, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x9000, TagKey.ExifVersion, TagType.Blob),
			new Entry(RawTagGroup.ExifIfd, 0x9003, TagKey.DateTimeOriginal, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x9004, TagKey.DateTimeDigitized, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x9010, TagKey.TimeZoneOffset, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x9201, TagKey.ShutterSpeedValue, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9202, TagKey.ApertureValue, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9203, TagKey.BrightnessValue, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9204, TagKey.ExposureBiasValue, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9205, TagKey.MaxApertureValue, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9206, TagKey.SubjectDistance, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9207, TagKey.MeteringMode, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x9208, TagKey.LightSource, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x9209, TagKey.Flash, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0x920A, TagKey.FocalLength, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0x9286, TagKey.Comment, TagType.Blob),
			new Entry(RawTagGroup.ExifIfd, 0x9290, TagKey.SubSecTime, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x9291, TagKey.SubSecTimeOriginal, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0x9292, TagKey.SubSecTimeDigitized, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA000, TagKey.FlashpixVersion, TagType.Blob),
			new Entry(RawTagGroup.ExifIfd, 0xA001, TagKey.ColorSpace, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA002, TagKey.ImageWidth, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA003, TagKey.ImageHeight, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA004, TagKey.RelatedSoundFile, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA20B, TagKey.FlashEnergy, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0xA20E, TagKey.FocalPlaneXResolution, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0xA20F, TagKey.FocalPlaneYResolution, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0xA210, TagKey.FocalPlaneResolutionUnit, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA215, TagKey.ExposureIndex, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0xA217, TagKey.SensingMethod, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA401, TagKey.CustomRendered, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA402, TagKey.ExposureMode, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA403, TagKey.WhiteBalance, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA404, TagKey.DigitalZoomRatio, TagType.Real),
			new Entry(RawTagGroup.ExifIfd, 0xA405, TagKey.FocalLengthIn35MmFilm, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA406, TagKey.SceneCaptureType, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA407, TagKey.GainControl, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA408, TagKey.Contrast, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA409, TagKey.Saturation, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA40A, TagKey.Sharpness, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA40C, TagKey.SubjectDistanceRange, TagType.Integer),
			new Entry(RawTagGroup.ExifIfd, 0xA420, TagKey.ImageUniqueId, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA430, TagKey.CameraOwnerName, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA431, TagKey.BodySerialNumber, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA433, TagKey.LensMake, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA434, TagKey.LensModel, TagType.Text),
			new Entry(RawTagGroup.ExifIfd, 0xA435, TagKey.LensSerialNumber, TagType.Text)
		};

		/// <summary>
		/// Keyed by the string from GetRawTranslationItemId, such as ExifIfd:274 for the
		/// Orientation row (0x0112).
		/// </summary>
		public static readonly Dictionary<string, RawTranslationItem> TranslationItemsRaw = new Dictionary<string, RawTranslationItem>();

		/// <summary>
		/// Holds one item per tag key. With the rows shown every key appears once; a later row for
		/// the same key would replace the earlier one, because it is set through the indexer.
		/// </summary>
		public static readonly Dictionary<TagKey, MetadataTranslationItem> TranslationItemsMetadata = new Dictionary<TagKey, MetadataTranslationItem>();

		/// <summary>
		/// Runs once before the first use of the class, so both tables are complete whenever they
		/// are read.
		/// </summary>
		static MetadataTranslation()
		{
			foreach (Entry entry in entries)
			{
				// Id.ToString yields decimal digits, so callers must build the lookup id from the
				// decimal number too; a hex string such as 010F would miss.
				string id = GetRawTranslationItemId(entry.Group, entry.Id.ToString());
				// The item's own id is the same string as its dictionary key.
				TranslationItemsRaw.Add(id, new RawTranslationItem(entry.Group, id, entry.Key));
				// Only the key and type are kept here; the group and id live in the raw item.
				TranslationItemsMetadata[entry.Key] = new MetadataTranslationItem { Key = entry.Key, Type = entry.Type };
			}
		}

		/// <summary>
		/// Gets the id of a raw tag: its group and its decimal number.
		/// </summary>
		public static string GetRawTranslationItemId(RawTagGroup group, string id)
		{
			// Only the id string is checked; a defined group value prints by name, so ExifIfd with
			// "37386" gives ExifIfd:37386, the FocalLength row.
			Checks.CheckString(id, "id");
			return group + ":" + id;
		}
	}
}
