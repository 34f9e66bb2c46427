namespace ComponentOwl.Core.Services.Activation {
    using System;

    /// <summary>
    /// The licence of a product.
    /// </summary>
    public sealed class ProductLicense {
        /// <summary>
        /// The number of characters of a serial number.
        /// </summary>
        public const int SerialNumberLength = 16;

        #region Methods
        /// <summary>
        /// Determines whether the specified text has the form of a serial number: <see cref="SerialNumberLength"/> letters or digits.
        /// </summary>
        public static bool IsValidSerialNumber(string serialNumber) {
            if (serialNumber == null || serialNumber.Length != SerialNumberLength) {
                return false;
            }
            foreach (char c in serialNumber) {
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
                if (!(c >= 'a' && c <= 'z') && !Char.IsDigit(c)) {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
