/*
 * Validates method arguments and throws ArgumentException, ArgumentNullException or
 * ArgumentOutOfRangeException when a check fails. The path helpers ending in Safe return false
 * instead of throwing, and the throwing path checks are built on them. Many checks take an
 * optional parameter name that is passed into the exception.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

/// <summary>
/// Argument checks shared by ComponentOwl.Core and CalneDor.Core callers; a failed check throws
/// an <see cref="ArgumentException"/> or one of its subclasses.
/// </summary>
/// <remarks>
/// It lives in the global namespace so that files which import both ComponentOwl.Core and
/// CalneDor.Core, and files which import neither, bind the same class.
/// </remarks>
public static class Checks
{
	private static readonly Regex EMailRegex = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);

	public static void CheckNotNull(object value, string name = null)
	{
		if (value == null)
			throw new ArgumentNullException(name);
	}

	public static void CheckTrue(bool condition, string message = null)
	{
		if (!condition)
			throw new ArgumentException(message ?? "The condition is not met.");
	}

	public static void CheckFalse(bool condition, string message = null)
	{
		CheckTrue(!condition, message);
	}

	public static void CheckString(string value, string name = null)
	{
		CheckNotNull(value, name);
		// Trimming first means a whitespace-only string such as "  " is rejected as empty, just
		// like "".
		if (value.Trim().Length == 0)
			throw new ArgumentException("The string is empty.", name);
	}

	public static void CheckEqual<T>(T valueA, T valueB, string name = null, string message = null)
	{
		// The static object.Equals treats two nulls as equal and compares boxed value types by
		// value.
		if (!Equals(valueA, valueB))
			throw new ArgumentException(message ?? string.Format("'{0}' is not equal to '{1}'.", valueA, valueB), name);
	}

	public static void CheckNotEqual<T>(T valueA, T valueB, string name = null, string message = null)
	{
		if (Equals(valueA, valueB))
			throw new ArgumentException(message ?? string.Format("'{0}' must not be '{1}'.", valueA, valueB), name);
	}

	public static void CheckBounds<T>(T value, T minimum, T maximum, string name = null) where T : IComparable<T>
	{
		// Both ends are inclusive, so CheckBounds(5, 1, 5) passes. For a reference type, value
		// must be non-null because CompareTo is called on it.
		if (value.CompareTo(minimum) < 0 || value.CompareTo(maximum) > 0)
			throw new ArgumentOutOfRangeException(name, value, string.Format("The value must lie in [{0}, {1}].", minimum, maximum));
	}

	public static void CheckDouble(double value, string name = null)
	{
		// Rejects NaN and both infinities.
		if (double.IsNaN(value) || double.IsInfinity(value))
			throw new ArgumentOutOfRangeException(name, value, "The value is not a finite number.");
	}

	public static void CheckDouble(double value, double minimum, double maximum, string name = null)
	{
		// The two-bound overload defaults to inclusive bounds.
		CheckDouble(value, minimum, maximum, true, name);
	}

	/// <param name="inclusive">Whether <paramref name="minimum"/> and <paramref name="maximum"/> themselves are allowed.</param>
	public static void CheckDouble(double value, double minimum, double maximum, bool inclusive, string name = null)
	{
		// The finiteness check must come first: every comparison with NaN is false, so NaN would
		// pass the range test below.
		CheckDouble(value, name);
		// With bounds 0 and 1, a value of 0 passes inclusive [0, 1] but fails exclusive (0, 1).
		// The message shows the matching brackets.
		if (inclusive ? value < minimum || value > maximum : value <= minimum || value >= maximum)
			throw new ArgumentOutOfRangeException(name, value, string.Format("The value must lie in {0}{1}, {2}{3}.", inclusive ? "[" : "(", minimum, maximum, inclusive ? "]" : ")"));
	}

	public static void CheckSingle(float value, string name = null)
	{
		// The float is widened to double, and NaN and infinities keep their meaning, so the same
		// checks apply.
		CheckDouble(value, name);
	}

	public static void CheckSingle(float value, float minimum, float maximum, string name = null)
	{
		CheckDouble(value, minimum, maximum, name);
	}

	public static void CheckCollection(IEnumerable collection, string name = null)
	{
		// By default the collection must hold at least one item.
		CheckCollection(collection, 1, int.MaxValue, name);
	}

	public static void CheckCollection(IEnumerable collection, int minimumCount, int maximumCount, string name = null)
	{
		CheckNotNull(collection, name);
		int count = 0;
		// An ICollection reports its Count without being enumerated. Any other sequence is walked
		// once to count it, which runs a lazy sequence.
		ICollection sized = collection as ICollection;
		if (sized != null)
			count = sized.Count;
		else
			foreach (object item in collection)
				count++;
		// For example, an empty collection under the default limits throws "must hold 1 to
		// 2147483647 items, not 0".
		if (count < minimumCount || count > maximumCount)
			throw new ArgumentException(string.Format("The collection must hold {0} to {1} items, not {2}.", minimumCount, maximumCount, count), name);
	}

	public static void CheckType(object value, Type type, string name = null)
	{
		CheckNotNull(value, name);
		// IsInstanceOfType also accepts subclasses and implementations of an interface type.
		if (!type.IsInstanceOfType(value))
			throw new ArgumentException(string.Format("'{0}' is not a {1}.", value.GetType().Name, type.Name), name);
	}

	public static void CheckPath(string path, string name = null)
	{
		if (!CheckPathSafe(path))
			throw new ArgumentException(string.Format("'{0}' is not a valid path.", path), name);
	}

	public static void CheckPathExists(string path, string name = null)
	{
		// The path passes if it names an existing file or directory.
		if (!CheckPathExistsSafe(path, name))
			throw new ArgumentException(string.Format("The path '{0}' does not exist.", path), name);
	}

	public static void CheckFileExists(string path, string name = null)
	{
		// Bad path syntax is reported before a missing file.
		CheckPath(path, name);
		if (!File.Exists(path))
			throw new ArgumentException(string.Format("The file '{0}' does not exist.", path), name);
	}

	public static bool CheckPathSafe(string path)
	{
		// Null, blank and invalid-character paths are rejected cheaply before GetFullPath is
		// tried.
		if (string.IsNullOrEmpty(path) || path.Trim().Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			return false;
		try
		{
			// GetFullPath throws on malformed paths; any exception here becomes false.
			return Path.GetFullPath(path).Length > 0;
		}
		catch (Exception)
		{
			return false;
		}
	}

	public static bool CheckPathExistsSafe(string path, string name = null)
	{
		// Short-circuiting means the existence tests only run on paths that pass the syntax check.
		return CheckPathSafe(path) && (File.Exists(path) || Directory.Exists(path));
	}

	public static bool CheckDirectoryExistsSafe(string path)
	{
		return CheckPathSafe(path) && Directory.Exists(path);
	}

	public static void CheckRectangle(Rectangle rectangle, string name = null)
	{
		// A zero or negative width or height counts as empty; the location is ignored.
		if (rectangle.Width <= 0 || rectangle.Height <= 0)
			throw new ArgumentException(string.Format("The rectangle {0} is empty.", rectangle), name);
	}

	public static void CheckRectangle(RectangleF rectangle, string name = null)
	{
		// Written as a negated positive test, so a NaN width or height also counts as empty,
		// because NaN > 0 is false.
		if (!(rectangle.Width > 0 && rectangle.Height > 0))
			throw new ArgumentException(string.Format("The rectangle {0} is empty.", rectangle), name);
	}

	public static void CheckSize(Size size, string name = null)
	{
		if (size.Width <= 0 || size.Height <= 0)
			throw new ArgumentException(string.Format("The size {0} is empty.", size), name);
	}

	public static void CheckEMail(string eMail, string name = null)
	{
		// Null and blank input fail here with their own exceptions before the pattern is tried.
		CheckString(eMail, name);
		if (!EMailRegex.IsMatch(eMail))
			throw new ArgumentException(string.Format("'{0}' is not an e-mail address.", eMail), name);
	}

	public static void CheckXmlName(string value, string name = null)
	{
		CheckString(value, name);
		try
		{
			// VerifyName throws XmlException for strings that are not valid XML names, such as
			// "1a".
			XmlConvert.VerifyName(value);
		}
		catch (XmlException e)
		{
			// The error is rethrown as an ArgumentException, with the XmlException kept as the
			// inner exception, so this check fails like the others.
			throw new ArgumentException(e.Message, name, e);
		}
	}

	/// <param name="byteCount">The number of bytes the string must encode, two digits each.</param>
	public static void CheckHexString(string value, int byteCount)
	{
		CheckNotNull(value);
		// Each byte takes exactly two hex digits, so byteCount 4 needs 8 characters. Because the
		// pattern uses *, an empty string passes when byteCount is 0.
		if (value.Length != byteCount * 2 || !Regex.IsMatch(value, "^[0-9A-Fa-f]*$"))
			throw new ArgumentException(string.Format("'{0}' is not a hexadecimal string of {1} bytes.", value, byteCount));
	}
}
