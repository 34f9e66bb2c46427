using System;
using System.Xml;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Abstract base class for a translatable item
    /// </summary>
    public abstract class TranslationItemBase : IComparable
    {
        /// <summary>
        /// Name of item node in xml
        /// </summary>
        public const string XmlNodeItem = "TranslationItem";

        /// <summary>
        /// Name of code attribute in item node xml
        /// </summary>
        protected const string XmlAttributeCode = "code";

        /// <summary>
        /// Name of text attribute in item node xml
        /// </summary>
        protected const string XmlAttributeText = "text";

        /// <summary>
        /// The text associated with the item
        /// </summary>
        private readonly string text;

        /// <summary>
        /// Gets the code.
        /// </summary>
        /// <value>The code.</value>
        public abstract ulong Code
        {
            // Code is the item's identity: ordering, equality and hashing all use it and ignore
            // Text.
            get;
        }

        /// <summary>
        /// Writes this item to XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public abstract void ToXml(XmlTextWriter writer);

        /// <summary>
        /// Gets the text.
        /// </summary>
        /// <value>The text.</value>
        public string Text
        {
            get { return text; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TranslationItemBase"/> class.
        /// </summary>
        /// <param name="itemText">The item text.</param>
        protected TranslationItemBase(string itemText)
        {
            // Every subclass's text passes this check once, here.
            Checks.CheckString(itemText, "itemText");
            text = itemText;
        }

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>A 32-bit signed integer that indicates whether this instance precedes, follows, or appears in the same position in the sort order as the specified object.</returns>
        public int CompareTo(object obj)
        {
            TranslationItemBase tib = obj as TranslationItemBase;
            if (tib == null)
            {
                return 0;
            }

            return Code.CompareTo(tib.Code);
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The System.Object to compare with the current System.Object.</param>
        /// <returns>
        ///     <c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            TranslationItemBase tib = obj as TranslationItemBase;
            if (tib == null)
            {
                return false;
            }

            // Equality is by code alone, even across subclasses. A source item and an equivalent
            // with the same code are equal.
            return Code.Equals(tib.Code);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        public override int GetHashCode()
        {
            // Only the upper 32 bits are hashed. Codes 0x100000005 and 0x100000009 both hash to 1,
            // yet stay unequal.
            return (int)(Code >> 32);
        }
    }
}
