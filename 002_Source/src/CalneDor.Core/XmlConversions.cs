/*
 * Converts between strings and primitive values with culture-invariant formatting, so text written
 * by a ToXmlString overload parses back the same way under any machine locale. The numeric parsers
 * use NumberStyles.Integer or Float with the invariant number format, so "1.5" means one and a
 * half even where a comma is the local decimal separator.
 */
using System;
using System.Globalization;

namespace CalneDor.Core
{
	public static class XmlConversions
	{
		public static double ToDouble(this string value)
		{
			Checks.CheckNotNull(value);

			// Float style allows surrounding whitespace, a leading sign, a decimal point and an
			// exponent, but no thousands separators; "1e3" gives 1000.
			return double.Parse(value,
				NumberStyles.Float,
				NumberFormatInfo.InvariantInfo);
		}

		public static T ToEnum<T>(this string value)
		{
			// Enum.Parse here is case-sensitive and also accepts a numeric string or
			// comma-separated names.
			return (T)Enum.Parse(typeof(T), value);
		}

		public static bool ToBoolean(this string value)
		{
			return bool.Parse(value);
		}

		public static byte ToByte(this string value)
		{
			Checks.CheckNotNull(value);

			// Integer style permits only whitespace and a leading sign; out-of-range text such as
			// "256" throws OverflowException.
			return byte.Parse(value,
				NumberStyles.Integer,
				NumberFormatInfo.InvariantInfo);
		}

		public static short ToInt16(this string value)
		{
			Checks.CheckNotNull(value);

			return short.Parse(value,
				NumberStyles.Integer,
				NumberFormatInfo.InvariantInfo);
		}

		public static ushort ToUInt16(this string value)
		{
			Checks.CheckNotNull(value);

			return ushort.Parse(value,
				NumberStyles.Integer,
				NumberFormatInfo.InvariantInfo);
		}

		public static int ToInt32(this string value)
		{
			Checks.CheckNotNull(value);

			return int.Parse(value,
				NumberStyles.Integer,
				NumberFormatInfo.InvariantInfo);
		}

		public static Int64 ToInt64(this string value)
		{
			Checks.CheckNotNull(value);

			return Int64.Parse(value,
				NumberStyles.Integer,
				NumberFormatInfo.InvariantInfo);
		}

		public static float ToSingle(this string value)
		{
			Checks.CheckNotNull(value);

			return float.Parse(value,
				NumberStyles.Float,
				NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this bool value)
		{
			// Writes "True" or "False", which ToBoolean reads back.
			return value.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this byte value)
		{
			return value.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this short value)
		{
			return value.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this ushort value)
		{
			return value.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this int value)
		{
			return value.ToString(NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this float value)
		{
			return value.ToString("G17", NumberFormatInfo.InvariantInfo);
		}

		public static string ToXmlString(this double value)
		{
			return value.ToString("G17", NumberFormatInfo.InvariantInfo);
		}
	}
}
