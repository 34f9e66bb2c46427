#region Usings

using ComponentOwl.Core;

#endregion

/// <summary>
///     Leaf tree node holding a single point.
/// </summary>
internal sealed class LeafNode : IFlagged
{
    private readonly float[] _point;

    /// <summary>
    /// Position in the source collection, used to map a hit back to the original point.
    /// </summary>
    private readonly int _index;

    #region Constructor Methods

    /// <summary>
    ///     Constructs a new <see cref="T:LeafNode" /> instance.
    /// </summary>
    /// <param name="point">Point held by the leaf.</param>
    /// <param name="index">Index of the point in the source collection.</param>
    public LeafNode(float[] point, int index)
    {
        Checks.CheckCollection(point, StringTable.Get(11069));
        Checks.CheckTrue(index >= 0, StringTable.Get(8676));

        // The array is kept by reference, so later changes to the caller's array also change this
        // leaf's point.
        _point = point;
        _index = index;
    }

    #endregion

    #region Properties

    /// <summary>
    ///     Gets if leaf node; <see langword="false" /> if branch.
    /// </summary>
    public bool Flag => true;

    /// <summary>
    ///     Point held by the leaf.
    /// </summary>
    public float[] Point => _point;

    /// <summary>
    ///     Index of the point in the source collection.
    /// </summary>
    public int Index => _index;

    #endregion
}
