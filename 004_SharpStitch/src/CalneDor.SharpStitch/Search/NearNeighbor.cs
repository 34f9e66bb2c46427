/*
 * Pairs a point index with its squared distance from a query. Ordering compares only the squared
 * distance, while equality and hashing use both fields. So two results at the same distance
 * compare as 0, yet they are unequal when their indices differ.
 */
namespace CalneDor.SharpStitch
{
    #region Usings

    using System;
    using ComponentOwl.Core;

    #endregion

    /// <summary>
    ///     Search result: index of a point and its squared distance from the query.
    /// </summary>
    public struct NearNeighbor : IEquatable<NearNeighbor>, IComparable<NearNeighbor>, IComparable
    {
        private readonly double _distanceSquared;

        private readonly int _index;

        #region Constructor Methods

        /// <summary>
        ///     Initializes a new <see cref="T:NearNeighbor" /> instance.
        /// </summary>
        /// <param name="distanceSquared">Squared distance from the query.</param>
        /// <param name="index">Index of the point.</param>
        public NearNeighbor(double distanceSquared, int index)
        {
            Checks.CheckDouble(distanceSquared, StringTable.Get(11115));
            // A negative squared distance or a negative index is rejected before any field is set.
            Checks.CheckTrue(distanceSquared >= 0d, StringTable.Get(11163));
            Checks.CheckTrue(index >= 0, StringTable.Get(8676));

            _distanceSquared = distanceSquared;
            _index = index;
        }

        #endregion

        #region Properties

        public double Distance
        {
            // The root is computed on every access; for example, a stored squared distance of 9
            // gives 3.
            get { return Math.Sqrt(_distanceSquared); }
        }

        public double DistanceSquared
        {
            get { return _distanceSquared; }
        }

        public int Index
        {
            get { return _index; }
        }

        #endregion

        #region Operators

        public static bool operator ==(NearNeighbor nearNeighborA, NearNeighbor nearNeighborB)
        {
            // Equals for this type is implemented explicitly, so both operators cast to the
            // interface to reach it.
            return ((IEquatable<NearNeighbor>)nearNeighborA).Equals(nearNeighborB);
        }

        public static bool operator !=(NearNeighbor nearNeighborA, NearNeighbor nearNeighborB)
        {
            return !((IEquatable<NearNeighbor>)nearNeighborA).Equals(nearNeighborB);
        }

        #endregion

        #region Methods

        public int CompareTo(object obj)
        {
            // Any other object, including null, returns 0, so it ranks as equal in ordering.
            if (obj is NearNeighbor)
                return CompareTo((NearNeighbor)obj);

            return 0;
        }

        public int CompareTo(NearNeighbor other)
        {
            // The smaller squared distance sorts first. For example, 4 against 9 gives a negative
            // result, so the closer neighbour comes first.
            return _distanceSquared.CompareTo(other._distanceSquared);
        }

        public override bool Equals(object obj)
        {
            if (obj is NearNeighbor)
                return ((IEquatable<NearNeighbor>)this).Equals((NearNeighbor)obj);

            return false;
        }

        public override int GetHashCode()
        {
            // Equal results share both fields, so they always get equal hash codes, which keeps
            // hashing consistent with Equals.
            return _distanceSquared.GetHashCode() ^ _index.GetHashCode();
        }

        bool IEquatable<NearNeighbor>.Equals(NearNeighbor other)
        {
            // The distances are compared with exact double equality, so results only match when
            // their bits are equal.
            return _distanceSquared == other._distanceSquared && _index == other._index;
        }

        #endregion
    }
}
