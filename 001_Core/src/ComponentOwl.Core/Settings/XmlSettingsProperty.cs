/*
 * Holds one settings value in either live or string form and converts between the two only when
 * needed. A value built from an object is serialized on the first read of ValueSerialized or
 * IsBinary. That uses the type's converter when it converts both to and from string, and
 * base64-encoded binary otherwise. A value built from stored text is converted back by GetValue
 * using the caller's type, and SetValue clears the cached text so the next read serializes again.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ComponentOwl.Core.Settings
{
	internal sealed class XmlSettingsProperty
	{
		/// <summary>
		/// Null means not yet deserialized, so GetValue retries conversion on every call while it
		/// stays null.
		/// </summary>
		private object value;

		private string valueSerialized;
		private bool isBinary;

		public string ValueSerialized
		{
			get
			{
				if (valueSerialized == null)
					SerializeValue();

				return valueSerialized;
			}
		}

		public bool IsBinary
		{
			get
			{
				if (valueSerialized == null)
					SerializeValue();

				return isBinary;
			}
		}

		public XmlSettingsProperty(object value)
		{
			this.value = value;
			valueSerialized = null;
			isBinary = false;
		}

		public XmlSettingsProperty(string valueSerialized, bool isBinary)
		{
			value = null;
			this.valueSerialized = valueSerialized;
			this.isBinary = isBinary;
		}

		public object GetValue(Type propertyType)
		{
			if (value == null)
				DeserializeValue(propertyType);
			
			return value;
		}

		public void SetValue(object value)
		{
			this.value = value;
			// isBinary need not be reset here, because both reads rerun SerializeValue while the
			// text is null.
			valueSerialized = null;
		}

		private void DeserializeValue(Type propertyType)
		{
			if (string.IsNullOrEmpty(valueSerialized))
			{
				value = null;
				return;
			}

			try
			{
				if (IsBinary)
				{
					MemoryStream stream = new MemoryStream(Convert.FromBase64String(valueSerialized));
					value = new BinaryFormatter().Deserialize(stream);
					stream.Close();
					stream.Dispose();
				}
				else
				{
					value = TypeDescriptor.GetConverter(propertyType).ConvertFromString(valueSerialized);
				}
			}
			catch (Exception)
			{
				// Any conversion failure leaves the value null rather than throwing.
				value = null;
			}
		}

		private void SerializeValue()
		{
			if (value == null)
			{
				valueSerialized = string.Empty;
				isBinary = false;
				return;
			}

			TypeConverter converter = TypeDescriptor.GetConverter(value.GetType());

			if ((converter == null) || (!converter.CanConvertFrom(typeof(string))) || (!converter.CanConvertTo(typeof(string))))
			{
				MemoryStream stream = new MemoryStream();
				new BinaryFormatter().Serialize(stream, value);
				byte[] buffer = stream.ToArray();
				stream.Close();
				stream.Dispose();
				
				valueSerialized = Convert.ToBase64String(buffer);
				isBinary = true;
			}
			else
			{
				valueSerialized = converter.ConvertToString(value);
				isBinary = false;
			}
		}
	}
}
