namespace ComponentOwl.Core.Services.Activation {
    using System;
    using System.Xml;

    /// <summary>
    /// The licence of a product.
    /// </summary>
    public sealed class ProductLicense {
        /// <summary>
        /// The number of characters of a serial number.
        /// </summary>
        public const int SerialNumberLength = 16;
        private const string XmlNodeLicense = "License";
        private const string XmlNodeSerialNumber = "SerialNumber";

        #region Fields
        private readonly string serialNumber;
        #endregion

        #region Public properties
        public string SerialNumber {
            get { return this.serialNumber; }
        }
        #endregion

        #region Constructors
        public ProductLicense(string serialNumber) {
            // A missing SerialNumber element reaches here as null, and null fails the check just
            // like a malformed serial number.
            Checks.CheckTrue(IsValidSerialNumber(serialNumber), "serialNumber");
            this.serialNumber = serialNumber;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Gets the serial number in the text without spaces and dashes, upper case, or <c>null</c> when it is none.
        /// </summary>
        public static string NormalizeSerialNumber(string text) {
            if (text == null) {
                return null;
            }
            // Example: "abcd-efgh ijkl-mnop" becomes "ABCDEFGHIJKLMNOP", which is 16 characters
            // and so valid.
            string serialNumber = text.Replace(" ", String.Empty).Replace("-", String.Empty).ToUpperInvariant();
            return IsValidSerialNumber(serialNumber) ? serialNumber : null;
        }

        /// <summary>
        /// Reads a licence file.
        /// </summary>
        /// <exception cref="ActivationException">The file is not a licence.</exception>
        public static ProductLicense FromFile(string path) {
            Checks.CheckPathExists(path, "path");
            try {
                var document = new XmlDocument();
                // With no resolver, DTDs and external entities named in the file are not fetched.
                document.XmlResolver = null;
                document.Load(path);
                // The path is relative to the document, so the root element must be License. When
                // several SerialNumber children exist, the first one is used.
                XmlNode node = document.SelectSingleNode(XmlNodeLicense + "/" + XmlNodeSerialNumber);
                return new ProductLicense(node != null ? node.InnerText : null);
            } catch (XmlException exception) {
                // Callers only ever see ActivationException for a file that cannot be parsed or
                // holds no valid serial number.
                throw new ActivationException(exception.Message, exception);
            } catch (ArgumentException exception) {
                throw new ActivationException(exception.Message, exception);
            }
        }

        public void Save(string path) {
            Checks.CheckPath(path, "path");
            // The file is overwritten, and the layout written here is the one FromFile reads.
            using (var writer = new XmlTextWriter(path, System.Text.Encoding.UTF8)) {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement(XmlNodeLicense);
                writer.WriteElementString(XmlNodeSerialNumber, this.serialNumber);
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Determines whether the specified text has the form of a serial number: <see cref="SerialNumberLength"/> letters or digits.
        /// </summary>
        public static bool IsValidSerialNumber(string serialNumber) {
            if (serialNumber == null || serialNumber.Length != SerialNumberLength) {
                return false;
            }
            foreach (char c in serialNumber) {
                // Every character up to 'z' is ASCII, so the two tests together admit only ASCII
                // letters and digits. Lower case passes here; only NormalizeSerialNumber
                // upper-cases.
                if (!Char.IsLetterOrDigit(c) || c > 'z') {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines whether the specified text is a product code: lower-case letters and digits.
        /// </summary>
        public static bool IsValidProduct(string product) {
            if (String.IsNullOrEmpty(product)) {
                return false;
            }
            foreach (char c in product) {
                // Letters must be ASCII lower case. Char.IsDigit also accepts decimal digits of
                // other scripts.
                if (!(c >= 'a' && c <= 'z') && !Char.IsDigit(c)) {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
