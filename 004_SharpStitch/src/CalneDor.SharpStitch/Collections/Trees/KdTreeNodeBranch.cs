#region Usings

using ComponentOwl.Core;

#endregion

/// <summary>
///     Branch tree node splitting its cell along one dimension.
/// </summary>
internal sealed class InternalNode : IFlagged
{
    /// <summary>
    /// Index into each point's coordinate array; only this coordinate is compared against
    /// _splitValue.
    /// </summary>
    private readonly int _splitDimension;

    private readonly float _splitValue;

    /// <summary>
    /// These bounds describe the cell along _splitDimension only, not along the other dimensions.
    /// </summary>
    private readonly float _lowerBound;

    private readonly float _upperBound;

    /// <summary>
    ///     Node for values lower than or equal to the <see cref="SplitValue"/>.
    /// </summary>
    private readonly IFlagged _lowerChild;

    /// <summary>
    ///     Node for values higher than the <see cref="SplitValue"/>.
    /// </summary>
    private readonly IFlagged _upperChild;

    #region Constructor Methods

    /// <summary>
    ///     Constructs a new <see cref="T:InternalNode" /> instance.
    /// </summary>
    /// <param name="splitDimension">Dimension along which the cell is split.</param>
    /// <param name="splitValue">Value at which the cell is split.</param>
    /// <param name="lowerBound">Lower bound of the cell along the split dimension.</param>
    /// <param name="upperBound">Upper bound of the cell along the split dimension.</param>
    /// <param name="lowerChild">Sub tree below the split value.</param>
    /// <param name="upperChild">Sub tree above the split value.</param>
    public InternalNode(int splitDimension, float splitValue, float lowerBound, float upperBound, IFlagged lowerChild, IFlagged upperChild)
    {
        // Only negative dimensions are rejected; the dimension is not checked against the length
        // of any point here.
        Checks.CheckTrue(splitDimension >= 0, StringTable.Get(11056));
        // Equal bounds are accepted, giving a zero-width cell, and the split value is not required
        // to lie between them.
        Checks.CheckTrue(lowerBound <= upperBound, StringTable.Get(11050));
        // Both children are required, so every branch always has exactly two sub trees.
        Checks.CheckNotNull(lowerChild, StringTable.Get(11089));
        Checks.CheckNotNull(upperChild, StringTable.Get(11080));

        _splitDimension = splitDimension;
        _splitValue = splitValue;
        _lowerBound = lowerBound;
        _upperBound = upperBound;
        _lowerChild = lowerChild;
        _upperChild = upperChild;
    }

    #endregion

    #region Properties

    /// <summary>
    ///     Gets if leaf node; <see langword="false" /> if branch.
    /// </summary>
    public bool Flag => false;

    /// <summary>
    ///     Dimension along which the cell is split.
    /// </summary>
    public int SplitDimension => _splitDimension;

    /// <summary>
    ///     Value at which the cell is split.
    /// </summary>
    public float SplitValue => _splitValue;

    /// <summary>
    ///     Lower bound of the cell along the split dimension.
    /// </summary>
    public float LowerBound => _lowerBound;

    /// <summary>
    ///     Upper bound of the cell along the split dimension.
    /// </summary>
    public float UpperBound => _upperBound;

    /// <summary>
    ///     Sub tree below the split value.
    /// </summary>
    public IFlagged LowerChild => _lowerChild;

    /// <summary>
    ///     Sub tree above the split value.
    /// </summary>
    public IFlagged UpperChild => _upperChild;

    #endregion
}
