/*
 * Describes a mosaic's width and height, each either relative (a fraction from 0 to 1, written as
 * a percentage) or absolute (a pixel count of at least one). The constructor checks each dimension
 * against the rule for its kind. TryParse splits text such as "50%;600" at the semicolon and hands
 * each half to TryParseSize, which strips the percent sign, scales the value and applies the same
 * ranges. ToString writes that format back with whole numbers. Default, 100% by 100%, is what
 * every failed TryParse reports.
 */
#region Using directives

using System;
using System.Text;
using System.Globalization;

using ComponentOwl.Core;
using CalneDor.Core.Math;


#endregion

namespace CalneDor.SharpStitch
{
    public struct MosaicSize : IEquatable<MosaicSize>
    {
        private const char valSeparator  = '%';
        private const char pairSeparator = ';';

        /// <summary>
        /// Full size in both directions; TryParse outputs it on failure and IsDefault compares
        /// against it.
        /// </summary>
        public static readonly MosaicSize Default = new MosaicSize(1, 1, true, true);

        private readonly float width;
        private readonly float height;
        private readonly bool isWidthRelative;
        private readonly bool isHeightRelative;

        #region Public properties

        public float Width
        {
            get
            {
                return width;
            }
        }

        public float Height
        {
            get
            {
                return height;
            }
        }

        public bool IsWidthRelative
        {
            get
            {
                return isWidthRelative;
            }
        }

        public bool IsHeightRelative
        {
            get
            {
                return isHeightRelative;
            }
        }

        public bool IsDefault
        {
            get
            {
                return Equals(Default);
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The branches choose a check per dimension: a relative value goes to CheckSingle with
        /// bounds 0 and 1, and an absolute one goes to CheckSingle and must also be at least 1. So
        /// 0.5 is accepted only as a relative size.
        /// </summary>
        public MosaicSize(float width, float height, bool isWidthRelative, bool isHeightRelative)
        {
            if (isWidthRelative)
            {
                if (isHeightRelative)
                {
                    Checks.CheckSingle(width,  0, 1, "width");
                    Checks.CheckSingle(height, 0, 1, "height");
                }
                else
                {
                    Checks.CheckSingle(width,  0, 1, "width");
                    Checks.CheckSingle(height,    "height");
                    Checks.CheckTrue(height >= 1, "height=");
                }
            }
            else
            {
                if (isHeightRelative)
                {
                    Checks.CheckSingle(width,     "width");
                    Checks.CheckTrue(width >= 1,  "width=");
                    Checks.CheckSingle(height, 0, 1, "height");
                }
                else
                {
                    Checks.CheckSingle(width,     "width");
                    Checks.CheckTrue(width >= 1,  "width=");
                    Checks.CheckSingle(height,    "height");
                    Checks.CheckTrue(height >= 1, "height=");
                }
            }

            this.width            = width;
            this.height           = height;
            this.isWidthRelative  = isWidthRelative;
            this.isHeightRelative = isHeightRelative;
        }

        #endregion

        #region Operators

        public static bool operator ==(MosaicSize mosaicSizeA, MosaicSize mosaicSizeB)
        {
            return ((IEquatable<MosaicSize>)mosaicSizeA).Equals(mosaicSizeB);
        }

        public static bool operator !=(MosaicSize mosaicSizeA, MosaicSize mosaicSizeB)
        {
            return !((IEquatable<MosaicSize>)mosaicSizeA).Equals(mosaicSizeB);
        }

        #endregion

        #region Parsing

        /// <summary>
        /// Unlike TryParse, a failure here raises FormatException carrying the input text instead
        /// of yielding Default.
        /// </summary>
        public static MosaicSize Parse(string strValue)
        {
            Checks.CheckString(strValue, "strValue");

            MosaicSize mosaicSize;

            if (!TryParse(strValue, out mosaicSize)) {
                throw new FormatException(strValue);
            }

            return mosaicSize;
        }

        public static bool TryParse(string strValue, out MosaicSize mosaicSize)
        {
            Checks.CheckNotNull(strValue, "strValue");

            // An empty string fails here without reaching Split.
            if (strValue.Length == 0)
            {
                mosaicSize = Default;
                return false;
            }

            // Empty entries are dropped before counting, so "50%;;600" still yields two parts.
            // "50%" or "1;2;3" give a count other than two and fail.
            string[] strSizeArray = strValue.Split(new char[1]{ pairSeparator },
                StringSplitOptions.RemoveEmptyEntries);

            if (strSizeArray.Length != 2)
            {
                mosaicSize = Default;
                return false;
            }

            string strWidth  = strSizeArray[0];
            string strHeight = strSizeArray[1];

            float width;
            bool  isWidthRelative;

            if (!TryParseSize(strWidth, out width, out isWidthRelative))
            {
                mosaicSize = Default;
                return false;
            }

            float height;
            bool  isHeightRelative;

            if (!TryParseSize(strHeight, out height, out isHeightRelative))
            {
                mosaicSize = Default;
                return false;
            }

            // Both halves have passed TryParseSize's ranges, which match the constructor's rules
            // for their kinds.
            mosaicSize = new MosaicSize(width, height, isWidthRelative, isHeightRelative);
            return true;
        }

        /// <summary>
        /// Example: "25%" gives size 0.25 with isRelative true, and "800" gives 800 with isRelative
        /// false. "0.5" fails because an absolute size must be at least 1. On any failure both
        /// outputs are reset to 1 and relative, that is 100%.
        /// </summary>
        public static bool TryParseSize(string strSize, out float size, out bool isRelative)
        {
            // Strip the trailing '%' that indicates the relative size, if it is there.

            if (isRelative = strSize.EndsWith(valSeparator.ToString())) {
                // Only one trailing sign is removed, so "5%%" leaves "5%", which then fails to
                // parse.
                strSize = strSize.Remove(strSize.Length - 1 , 1);
            }

            // NumberStyles.Float allows surrounding whitespace, a sign, a decimal point and an
            // exponent, so "1e3" reads as 1000.
            bool valueIsReal = float.TryParse(strSize, NumberStyles.Float,
                CultureInfo.InvariantCulture, out size);

            if (!valueIsReal)
            {
                size       = 1;
                isRelative = true;
                return false;
            }

            if (isRelative) {
                size = size / 100;
            }

            // A relative size lies within 0 and 100 %, an absolute one is at least one pixel.
            if (float.IsInfinity(size) || (isRelative ? !(size >= 0 && size <= 1) : !(size >= 1)))
            {
                size       = 1;
                isRelative = true;
                return false;
            }

            return true;
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            // Null or a value of another type is never equal.
            if ((obj == null) || !(obj is MosaicSize)) {
                return false;
            }

            return ((IEquatable<MosaicSize>)this).Equals((MosaicSize)obj);
        }

        public override int GetHashCode()
        {
            return width.GetHashCode() ^ height.GetHashCode() ^ 
                isWidthRelative.GetHashCode() ^ isHeightRelative.GetHashCode();
        }

        public override string ToString()
        {
            StringBuilder strABuilder = new StringBuilder();

            if (IsWidthRelative) {
                // Relative values are scaled by 100 and both kinds print with no decimals, so
                // fractions are rounded: a relative width of 0.333 prints as "33%" and parses back
                // as 0.33.
                strABuilder.Append((width * 100d).ToString("f0", CultureInfo.InvariantCulture));
                strABuilder.Append(valSeparator);
            } else {
                strABuilder.Append(width.ToString("f0", CultureInfo.InvariantCulture));
            }

            strABuilder.Append(pairSeparator);

            if (IsHeightRelative)
            {
                strABuilder.Append((height * 100d).ToString("f0", CultureInfo.InvariantCulture));
                strABuilder.Append(valSeparator);
            } else {
                strABuilder.Append(height.ToString("f0", CultureInfo.InvariantCulture));
            }

            return strABuilder.ToString();
        }

        #endregion

        #region IEquatable<MosaicSize> implementation

        bool IEquatable<MosaicSize>.Equals(MosaicSize other)
        {
            // Exact float comparison, so 0.33 and 0.333 differ, and a relative 1 differs from an
            // absolute 1.
            return ((width == other.width) && (height == other.height) && 
                (isWidthRelative == other.isWidthRelative) &&
                (isHeightRelative == other.isHeightRelative));
        }

        #endregion
    }
}
