using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CalneDor.Core.Collections;

namespace CalneDor.Core
{
	public static class StringExtensions
	{
		public static string ConcatWithSeparator(string separator, IEnumerable<string> values)
		{
			Checks.CheckString(separator);

			Checks.CheckNotNull(values);

			Checks.CheckTrue(values.All(v => v != null));

			StringBuilder sb = new StringBuilder();

			// A separator follows every value except the last. ["a","b","c"] with "," gives
			// "a,b,c", and an empty sequence gives "". The sequence is enumerated several times,
			// so it must give the same items on each pass.
			foreach (string value in values.Take(values.Count() - 1))
			{
				sb.Append(value);
				sb.Append(separator);
			}

			sb.Append(values.LastOrDefault());

			return sb.ToString();
		}

		/// <summary>
		/// Get the hash code of the string
		/// </summary>
		/// <param name="value">
		/// The source string
		/// </param>
		/// <param name="hashType">
		/// The length of the hash code.
		/// </param>
		/// <returns>
		/// The hash code of <see langword="value"/>.
		/// </returns>
		public static byte[] GetByteHash(this string value, HashType hashType)
		{
			HashAlgorithm algor = CreateHashAlgorithm(hashType);

			// The hash is taken over the UTF-8 bytes, so the result does not depend on the
			// platform's default encoding.
			byte[] bytes = algor.ComputeHash(Encoding.UTF8.GetBytes(value));

			algor.Clear();

			return bytes;
		}

		/// <summary>
		/// Parse a byte array from its hexadecimal string representation
		/// </summary>
		/// <param name="hex">
		/// The source string
		/// </param>
		/// <returns>
		/// Byte array
		/// </returns>
		public static byte[] GetBytes(this string hex)
		{
			Checks.CheckNotNull(hex);

			// The byte count is half the length, rounded down, so "0aFF" gives 2 bytes.
			int length = hex.Length >> 1;

			Checks.CheckHexString(hex, length);

			hex = hex.ToUpperInvariant();

			byte[] result = new byte[length];

			for (int i = 0; i < length; i++)
			{
				result[i] = byte.Parse(hex.Substring(i << 1, 2),
					NumberStyles.HexNumber,
					CultureInfo.InvariantCulture);
			}

			return result;
		}

		/// <summary>
		/// Convert array of bytes to their hexadecimal string representation
		/// </summary>
		/// <param name="bytes">
		/// The source bytes
		/// </param>
		/// <returns>
		/// Hexadecimal string representation
		/// </returns>
		public static string GetHexString(byte[] bytes)
		{
			Checks.CheckCollection(bytes);

			// BitConverter gives "0A-FF". With the dashes removed and the letters lowercased this
			// becomes "0aff", which GetBytes reads back.
			return BitConverter
				.ToString(bytes)
				.Replace("-", string.Empty)
				.ToLowerInvariant();
		}

		public static string GetPlural(this string value, string pluralForm, int count)
		{
			Checks.CheckTrue(count >= 0);

			// Every count except 1 takes the plural, so ("file", "files", 0) gives "files".
			if (count != 1)
			{
				return pluralForm;
			}

			return value;
		}

		/// <summary>
		/// Get the signed equivalent of <see cref="GetStringHash"/>.
		/// </summary>
		/// <param name="value">
		/// The source string.
		/// </param>
		/// <returns>
		/// The 64-signed equivalent of <paramref name="value"/>.
		/// </returns>
		/// <see cref="GetStringHash"/>
		public static Int64 GetSignedNumericHash(this string value)
		{
			Checks.CheckNotNull(value);

			// Uses only the first 8 of the 16 MD5 bytes. BitConverter reads them in machine byte
			// order, so the number depends on endianness.
			return BitConverter.ToInt64(value.GetByteHash(HashType.Md5), 0);
		}

		/// <summary>
		/// Get the hash code of the string
		/// </summary>
		/// <param name="value">
		/// The source string
		/// </param>
		/// <param name="hashType">
		/// The length of the hash code.
		/// </param>
		/// <returns>
		/// The hash code of <paramref name="value"/>.
		/// </returns>
		public static string GetStringHash(this string value, HashType hashType)
		{
			return GetHexString(value.GetByteHash(hashType));
		}

		public static string GetUniqueName(
			ReadOnlyCollection<string> names,
			string prefix,
			string suffix,
			bool caseSensitive)
		{
			bool isUnique = false;

			return GetUniqueName(names, prefix, suffix, caseSensitive, ref isUnique);
		}

		public static string GetUniqueName(
			ReadOnlyCollection<string> names,
			string prefix,
			string suffix,
			bool caseSensitive,
			ref bool isUnique)
		{
			string newName = null;

			while (true)
			{
				Checks.CheckNotNull(names);

				Checks.CheckNotNull(prefix);

				Checks.CheckNotNull(suffix);

				Set<string> nameCache = new Set<string>();

				string keyPrefix;

				string keySuffix;

				// In the case-insensitive path, both the existing names and the key parts are
				// upper-cased before comparing.
				if (caseSensitive)
				{
					// Fill cache

					foreach (string name in names)
					{
						nameCache.Add(name);
					}

					keyPrefix = prefix;

					keySuffix = suffix;
				}
				else
				{
					// Fill cache

					foreach (string name in names)
					{
						nameCache.Add(name.ToUpperInvariant());
					}

					keyPrefix = prefix.ToUpperInvariant();

					keySuffix = suffix.ToUpperInvariant();
				}

				newName = string.Empty;

				newName = string.Format(Constants.StringFormatName, keyPrefix, keySuffix);

				// The candidate is checked in key form but returned with the caller's casing for
				// prefix and suffix.
				if (!nameCache.Contains(newName))
				{
					isUnique = true;

					newName = string.Format(Constants.StringFormatName, prefix, suffix);

					break;
				}
				else
				{
					isUnique = false;

					// Numbering starts at 1 and counts up to the first free name. In this path
					// isUnique stays false, which shows the plain name was taken.
					int counter = 1;

					while (true)
					{
						newName = string.Format(Constants.StringFormatNameIdSuffix, keyPrefix, counter, keySuffix);

						if (nameCache.Contains(newName))
						{
							counter++;

							continue;
						}
						else
						{
							newName = string.Format(Constants.StringFormatNameIdSuffix, prefix, counter, suffix);

							break;
						}
					}

					break;
				}
			}

			return newName;
		}

		/// <summary>
		/// Get the unsigned equivalent of <see cref="GetStringHash"/>.
		/// </summary>
		/// <param name="value">
		/// The source string.
		/// </param>
		/// <returns>
		/// The 128-unsigned equivalent of <paramref name="value"/>.
		/// </returns>
		/// <see cref="GetStringHash"/>
		public static decimal GetUnsignedNumericHash(this string value)
		{
			Checks.CheckNotNull(value);

			// Takes the first 8 MD5 bytes as an unsigned value in machine byte order. A decimal
			// holds every ulong exactly.
			return (decimal)BitConverter.ToUInt64(value.GetByteHash(HashType.Md5), 0);
		}

		/// <summary>
		/// Return the <see langword="value" /> or it's
		/// substring Containing no more than <see langword="limit" />
		/// characters.
		/// </summary>
		/// <param name="value">
		/// The string to consider.
		/// </param>
		/// <param name="limit">
		/// The character limit.
		/// </param>
		/// <returns>
		/// <paramref name="value"/> if <paramref name="value"/>.Length <= <paramref name="limit"/>
		/// </returns>
		public static string Limit(this string value, int limit)
		{
			Checks.CheckNotNull(value);

			Checks.CheckTrue(limit >= 0);

			if (limit == 0)
			{
				return string.Empty;
			}
			else if (value.Length <= limit)
			{
				return value;
			}
			else
			{
				return value.Substring(0, limit);
			}
		}

		public static string Normalize(this string value)
		{
			Checks.CheckNotNull(value);

			return value.Trim().ToUpperInvariant();
		}

		public static string RemoveAccents(this string value)
		{
			Checks.CheckNotNull(value);

			// Decomposing splits accented letters into base letters plus nonspacing marks, which
			// the loop drops, so "é" becomes "e". The result stays in FormD.
			string input = value.Normalize(NormalizationForm.FormD);

			StringBuilder sb = new StringBuilder();

			/* See https://stackoverflow.com/questions/249087/how-do-i-remove-diacritics-accents-from-a-string-in-net */

			for (int i = 0; i < input.Length; i++)
			{
				char c = input[i];

				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
				{
					sb.Append(c);
				}
			}

			return sb.ToString();
		}

		public static string RemoveWhitespace(this string value)
		{
			Checks.CheckNotNull(value);

			for (int i = 0; i < value.Length; i++)
			{
				if (char.IsWhiteSpace(value, i))
				{
					// Stepping i back re-checks the character that moved into this slot, so runs
					// of whitespace are fully removed.
					value = value.Remove(i, 1);

					i--;
				}
			}

			return value;
		}

		internal static HashAlgorithm CreateHashAlgorithm(HashType hashType)
		{
			HashAlgorithm algor;

			switch (hashType)
			{
				case HashType.Md5:
					algor = MD5.Create();
					break;

				case HashType.Sha1:
					algor = SHA1.Create();
					break;

				default:
					throw new ApplicationException(Constants.ErrorUnknownHashType);
			}

			algor.Initialize();

			return algor;
		}

		/// <summary>
		/// Digest sizes in bytes. They must match what CreateHashAlgorithm returns for the same
		/// HashType.
		/// </summary>
		internal static int GetHashLength(HashType hashType)
		{
			switch (hashType)
			{
				case HashType.Md5:
					return 16;

				case HashType.Sha1:
					return 20;

				default:
					throw new ApplicationException(Constants.ErrorUnknownHashType);
			}
		}
	}
}
