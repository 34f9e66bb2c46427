/*
 * Describes one picture in the stitching graph: its integer index, its file path, its original
 * pixel size and a translation that puts the picture's centre at the origin. LoadPicture loads the
 * pixels on demand, possibly scaled down, and UnloadPicture releases them. While a picture is
 * loaded, the Current size properties report its loaded size and Scale reports how far it was
 * shrunk. Equality, hashing and ordering all go by Index alone. FromXml and ToXml exchange the
 * index, path and original size, never the loaded pixels.
 */
namespace CalneDor.SharpStitch
{
    using ComponentOwl.Core;
    using System;
    using CalneDor.Core.Pictures;
    using System.Drawing;
    using System.Xml;
    using System.Globalization;

    public sealed class GraphNode : IEquatable<GraphNode>, IComparable<GraphNode>, IComparable
    {
        public const ColorSpace DefaultColorSpace = ColorSpace.Rgb;
        public const BitDepth DefaultBitDepth = BitDepth.Bpp32;
        public const string XmlNodeName = "GraphNode";
        private const string XmlNodeAttributeIndex = "index";
        private const string XmlNodeAttributePath = "path";
        private const string XmlNodeAttributePictureWidth = "pictureWidth";
        private const string XmlNodeAttributePictureHeight = "pictureHeight";
        private int _indexNode;
        private readonly string _path;
        /// <summary>
        /// This is null while nothing is loaded. LoadPicture and UnloadPicture dispose it before
        /// dropping it.
        /// </summary>
        private Picture _picture;
        /// <summary>
        /// These are the original dimensions given to the constructor. They never change, so size
        /// calculations always start from full resolution.
        /// </summary>
        private int _pictureWidth;
        private int _pictureHeight;
        private readonly AffineTransform _transformImageCanvas;

        public int Index
        {
            get { return _indexNode; }
            set
            {
                Checks.CheckTrue(value >= 0, "value >= 0");
                _indexNode = value;
            }
        }

        public string Path
        {
            get { return _path; }
        }

        public Picture Picture
        {
            get
            {
                return _picture;
            }
            set
            {
                _picture = value;
            }
        }

        /// <summary>
        /// Falls back to the original width when no picture is loaded.
        /// </summary>
        public int PictureWidthCurrent
        {
            get { return Picture != null ? Picture.Width : _pictureWidth; }
        }

        public int PictureHeightCurrent
        {
            get { return Picture != null ? Picture.Height : _pictureHeight; }
        }

        public int PictureWidthOriginal
        {
            get { return _pictureWidth; }
        }

        public int PictureHeightOriginal
        {
            get { return _pictureHeight; }
        }

        public AffineTransform TransformImageCanvas
        {
            get { return _transformImageCanvas; }
        }

        /// <summary>
        /// This is the ratio of loaded to original size, taking the smaller axis because each axis
        /// is rounded separately. Example: a 4000 x 3000 picture loaded at 0.25 becomes 1000 x 750,
        /// giving 0.25 on both axes. With nothing loaded, the current sizes equal the original
        /// ones, giving 1.
        /// </summary>
        public double Scale
        {
            get
            {
                double dScaleX = (double) PictureWidthCurrent/(double) PictureWidthOriginal;
                double dScaleY = (double) PictureHeightCurrent/(double) PictureHeightOriginal;
                return Math.Min(dScaleX, dScaleY);
            }
        }

        public bool IsPictureLoaded
        {
            get { return Picture != null; }
        }

        /// <summary>
        /// The path must exist at construction. Zero sizes are accepted here, while FromXml only
        /// accepts positive ones.
        /// </summary>
        public GraphNode(int indexNode, string pathPicture, int pictureWidth, int pictureHeight)
        {
            Checks.CheckTrue(indexNode >= 0, "indexNode >= 0");
            Checks.CheckPathExists(pathPicture, "path");
            Checks.CheckTrue(pictureWidth >= 0, "pictureWidth >= 0");
            Checks.CheckTrue(pictureHeight >= 0, "pictureHeight >= 0");
            this._indexNode = indexNode;
            this._path = pathPicture;
            this._pictureWidth = pictureWidth;
            this._pictureHeight = pictureHeight;
            var transform = new AffineTransform();
            // The offsets use the original size, not any later loaded size. Example: for an 800 x
            // 600 picture, Tx = -400 and Ty = -300, so pixel (400, 300) maps to (0, 0).
            transform.Tx = -pictureWidth * 0.5;
            transform.Ty = -pictureHeight * 0.5;
            // note: we have to add a translation operation to translate "pixel coordinate space" to "logical coordinate space"
            // because when image is loaded image pixel coordinates are in the range from (0,0) to (Width-1, Height-1)
            // but we need image pixel coordinates centered so that (0,0) is the center of the image
            this._transformImageCanvas = transform;
        }

        /// <summary>
        /// Replaces any loaded picture: the old one is disposed first, then CreatePicture reads the
        /// file at the given fraction of the original size. Scale is checked against 0 and 1, so
        /// this can shrink a picture but never enlarge it. An Undefined bit depth falls back to 32
        /// bits per pixel.
        /// </summary>
        public void LoadPicture(double scale, BitDepth bitDepth = BitDepth.Bpp32)
        {
            Checks.CheckDouble(scale, 0d, 1d, "scale");
            if (bitDepth == BitDepth.Undefined)
            {
                bitDepth = BitDepth.Bpp32;
            }
            // Disposing before loading means the old and new pixel buffers are not held at the
            // same time. If CreatePicture throws, the node is left unloaded.
            if (this.Picture != null)
            {
                Picture.Dispose();
                this.Picture = null;
            }
            this.Picture = (CreatePicture(scale, bitDepth));
        }

        /// <summary>
        /// Unloading twice, or before any load, throws instead of being ignored.
        /// </summary>
        public void UnloadPicture()
        {
            if (this.Picture == null)
            {
                throw new SharpStitchException($"Cannot unload because is not loaded: \"{this._path}\"");
            }
            Picture.Dispose();
            this.Picture = null;
        }

        /// <summary>
        /// Ordering goes by Index only, so sorting a list of nodes puts them in index order.
        /// </summary>
        public int CompareTo(GraphNode graphNode)
        {
            if (graphNode == null)
            {
                return 0;
            }
            return Index.CompareTo(graphNode.Index);
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 0;
            }
            var graphNode = obj as GraphNode;
            if (graphNode != null)
            {
                return CompareTo(graphNode);
            }
            return 0;
        }

        /// <summary>
        /// Two nodes with the same index are equal even if their paths or sizes differ. GetHashCode
        /// also uses only Index, so the two stay consistent.
        /// </summary>
        public bool Equals(GraphNode graphNode)
        {
            if (graphNode == null)
            {
                return false;
            }
            return Index.Equals(graphNode.Index);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            return Equals(obj as GraphNode);
        }

        public override int GetHashCode()
        {
            return Index.GetHashCode();
        }

        /// <summary>
        /// Reads the picture file from disk at a size derived from the original dimensions and the
        /// requested scale.
        /// </summary>
        internal Picture CreatePicture(double scale, BitDepth bitDepth)
        {
            // resize picture (if need be)
            int width = Math.Max((int)Math.Round(this._pictureWidth * scale), 1);
            // Each side is the original size times scale, rounded and kept to at least 1 pixel.
            // Example: 4000 x 3000 at 0.25 gives 1000 x 750. A 3-pixel width at 0.1 gives 0.3,
            // which rounds to 0 and is raised to 1, so a scale of 0 yields a 1 x 1 picture.
            int height = Math.Max((int)Math.Round(this._pictureHeight * scale), 1);
            Size sizeSeamCarved = new Size(width, height);
            // read from disk and resize picture (if need be)
            try
            {
                // Picture.FromFile receives the target size along with the path and bit depth. A
                // PictureException from it is rethrown as SharpStitchException, with the original
                // kept as the inner exception.
                return Picture.FromFile(this._path, bitDepth, sizeSeamCarved);
            }
            catch (PictureException pictureException)
            {
                string sMessage = "Cannot create picture. "
                                  + "If the problem is out of memory, try seam carving at a smaller scale.";
                throw new SharpStitchException(sMessage, pictureException);
            }
        }

        /// <summary>
        /// All four attributes are checked for presence before any is parsed, so a missing
        /// attribute is reported ahead of a malformed one. The path must exist on disk, and width
        /// and height must parse as positive integers in the invariant culture. The index only has
        /// to parse; a negative index is rejected by the constructor.
        /// </summary>
        public static GraphNode FromXml(XmlNode nodePictureNode)
        {
            Checks.CheckNotNull(nodePictureNode, "nodePictureNode");
            Checks.CheckEqual(nodePictureNode.Name, GraphNode.XmlNodeName, "nodePictureNode.Name", "\"GraphNode\"");
            XmlAttribute attributePicture = nodePictureNode.Attributes[XmlNodeAttributeIndex];
            XmlAttribute attributePath = nodePictureNode.Attributes[XmlNodeAttributePath];
            XmlAttribute attributeWidth = nodePictureNode.Attributes[XmlNodeAttributePictureWidth];
            XmlAttribute attributeHeight = nodePictureNode.Attributes[XmlNodeAttributePictureHeight];
            if (attributePicture == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", XmlNodeAttributeIndex, GraphNode.XmlNodeName));
            }
            if (attributePath == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", XmlNodeAttributePath, GraphNode.XmlNodeName));
            }
            if (attributeWidth == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", XmlNodeAttributePictureWidth, GraphNode.XmlNodeName));
            }
            if (attributeHeight == null)
            {
                throw new SharpStitchException(string.Format("<{1}> node must have {0} attribute", XmlNodeAttributePictureHeight, GraphNode.XmlNodeName));
            }
            string path = attributePath.Value;
            int index;
            if (!int.TryParse(attributePicture.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                throw new SharpStitchException(string.Format("\"{1}\" is not a valid {0}", XmlNodeAttributeIndex, attributePicture.Value));
            }
            if (!Checks.CheckPathExistsSafe(path, "path"))
            {
                throw new SharpStitchException(string.Format("{0} ({1}) is not a valid path", XmlNodeAttributePath, path));
            }
            int width;
            if (!int.TryParse(attributeWidth.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out width) || width <= 0)
            {
                throw new SharpStitchException(string.Format("\"{1}\" is not a valid {0}", XmlNodeAttributePictureWidth, attributeWidth.Value));
            }
            int height;
            if (!int.TryParse(attributeHeight.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out height) || height <= 0)
            {
                throw new SharpStitchException(string.Format("\"{1}\" is not a valid {0}", XmlNodeAttributePictureHeight, attributeHeight.Value));
            }
            return new GraphNode(index, path, width, height);
        }

        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");
            writer.WriteStartElement(XmlNodeName);
            writer.WriteAttributeString(XmlNodeAttributeIndex, Index.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(XmlNodeAttributePath, Path);
            // Writes the original size even while a scaled picture is loaded, so reading the XML
            // back gives the full-resolution dimensions.
            writer.WriteAttributeString(XmlNodeAttributePictureWidth, PictureWidthOriginal.ToString(CultureInfo.InvariantCulture));
            writer.WriteAttributeString(XmlNodeAttributePictureHeight, PictureHeightOriginal.ToString(CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
    }
}
