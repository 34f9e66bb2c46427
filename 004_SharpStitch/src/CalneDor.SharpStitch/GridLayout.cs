using System;
using System.Collections.ObjectModel;
using System.Drawing;

using ComponentOwl.Core;

using CalneDor.Core.Pictures;
using CalneDor.SharpStitch;

/// <summary>
/// Lays out scaled pictures of the graph nodes in a grid.
/// </summary>
internal sealed class GridLayout {
	/// <summary>
	/// The nodes to lay out.
	/// </summary>
	private readonly ReadOnlyCollection<GraphNode> _nodes;

	/// <summary>
	/// The scaling applied to the node pictures.
	/// </summary>
	private readonly double _scaling;

	/// <summary>
	/// The number of columns.
	/// </summary>
	private readonly int _columns;

	/// <summary>
	/// The number of rows.
	/// </summary>
	private readonly int _rows;

	/// <summary>
	/// The backing field of <see cref="MaxWidth"/>.
	/// </summary>
	private readonly int _maxWidth;

	/// <summary>
	/// The backing field of <see cref="MaxHeight"/>.
	/// </summary>
	private readonly int _maxHeight;

	/// <summary>
	/// Gets the maximum scaled picture width, which is the width of a cell.
	/// </summary>
	public int MaxWidth {
		get { return _maxWidth; }
	}

	/// <summary>
	/// Gets the maximum scaled picture height, which is the height of a cell.
	/// </summary>
	public int MaxHeight {
		get { return _maxHeight; }
	}

	/// <summary>
	/// Gets the total width of the grid.
	/// </summary>
	public int TotalWidth {
		get { return _maxWidth * _columns; }
	}

	/// <summary>
	/// Gets the total height of the grid.
	/// </summary>
	public int TotalHeight {
		get { return _maxHeight * _rows; }
	}



	/// <summary>
	/// Constructs a <see cref="GridLayout"/> instance.
	/// </summary>
	/// <param name="nodes">nodes to lay out</param>
	/// <param name="scaling">relative size of the smaller side of a cell</param>
	public GridLayout(ReadOnlyCollection<GraphNode> nodes, double scaling) {
		#region Check parameters
		Checks.CheckCollection(nodes, nameof(nodes));
		Checks.CheckDouble(scaling, 0.0, 1.0, nameof(scaling));
		#endregion // Check parameters

		_nodes = nodes;
		// Near-square grid. For example, 10 nodes give 4 columns and 3 rows; the last row may be
		// partly empty.
		_columns = (int)Math.Ceiling(Math.Sqrt(nodes.Count));
		_rows = (int)Math.Ceiling((double)nodes.Count / _columns);

		// Find the largest picture dimensions
		var maxWidth = 0;
		var maxHeight = 0;
		foreach (var node in nodes) {
			maxWidth = Math.Max(maxWidth, node.PictureWidthOriginal);
			maxHeight = Math.Max(maxHeight, node.PictureHeightOriginal);
		}

		// Compute the scaling from the smaller side
		var sideOriginal = Math.Min(maxWidth, maxHeight);
		var sideScaled = Math.Max((int)Math.Round(sideOriginal * scaling), 1);
		// Recomputed so that the scaled smaller side is a whole number of pixels.
		_scaling = (double)sideScaled / sideOriginal;

		_maxWidth = (int)Math.Round(maxWidth * _scaling);
		_maxHeight = (int)Math.Round(maxHeight * _scaling);
	}



	/// <summary>
	/// Renders the scaled pictures of all nodes into their cells.
	/// </summary>
	/// <param name="graphics">target graphics</param>
	public void Render(Graphics graphics) {
		var loadOptions = new PictureLoadOptions();
		loadOptions.SetFast();

		for (var index = 0; index < _nodes.Count; index++) {
			var node = _nodes[index];

			GetCellOrigin(index, out var x, out var y);

			// Each picture is reread from disk at 16 bits and disposed after drawing, so only one
			// is in memory at a time. Pictures smaller than the cell fill its top-left part.
			var picture = node.CreatePicture(_scaling, BitDepth.Bpp16);
			var bitmap = picture.ToBitmap();

			graphics.DrawImage(bitmap, new Rectangle(x, y, bitmap.Width, bitmap.Height), new Rectangle(0, 0, bitmap.Width, bitmap.Height), GraphicsUnit.Pixel);

			bitmap.Dispose();
			picture.Dispose();
		}
	}

	/// <summary>
	/// Gets the top left corner of the cell of the specified node.
	/// </summary>
	/// <param name="index">node index</param>
	/// <param name="x">horizontal cell origin</param>
	/// <param name="y">vertical cell origin</param>
	public void GetCellOrigin(int index, out int x, out int y) {
		Checks.CheckBounds(index, 0, _nodes.Count - 1, nameof(index));

		// Row-major order. For example, index 5 with 4 columns is column 1, row 1.
		x = index % _columns * _maxWidth;
		y = index / _columns * _maxHeight;
	}
}
