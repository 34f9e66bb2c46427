using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace ComponentOwl.Core.Languages
{
    /// <summary>
    /// Class representing a node with children as found in a Translation file
    /// </summary>
    public sealed class TranslationGroup : IComparable
    {
        /// <summary>
        /// List of children
        /// </summary>
        private List<TranslationItemSource> items = new List<TranslationItemSource>();
        
        /// <summary>
        /// name of node in xml file
        /// </summary>
        public const string XmlNodeGroup = "TranslationGroup";
        
        /// <summary>
        /// Name of name attribute in group node xml
        /// </summary>
        private const string XmlAttributeName = "name";

        /// <summary>
        /// Gets or sets the items of this translation group.
        /// </summary>
        public ReadOnlyCollection<TranslationItemSource> Items
        {
            // The setter copies and sorts the items by Code. Loaded or assigned items are then
            // held, and written by ToXml, in ascending code order.
            get { return items.AsReadOnly(); }
            set
            {
                items = new List<TranslationItemSource>(value);
                items.Sort();
            }
        }

        /// <summary>
        /// Name of this group
        /// </summary>
        private readonly string name;

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TranslationGroup"/> class.
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        public TranslationGroup(string identifier)
        {
            Checks.CheckString(identifier, "identifier");
            this.name = identifier;
        }

        /// <summary>
        /// Gets the translation group from the specified XML node.
        /// </summary>
        /// <param name="node">The node to load from.</param>
        /// <returns>The TranslationGroup created from the specified XML node.</returns>
        public static TranslationGroup FromXml(XmlNode node)
        {
            Checks.CheckNotNull(node, "node");
            Checks.CheckEqual<string>(node.Name, TranslationGroup.XmlNodeGroup, "node", Resource.TheNameOfTheXmlNodeIsNotMatchingTheRequired);
            // A group node must have exactly one attribute, named "name".
            Checks.CheckTrue(node.Attributes.Count == 1, Resource.TheXmlNodeWasNotExpectedToHaveMoreThanOneAttribute);
            Checks.CheckEqual<string>(node.Attributes[0].Name, XmlAttributeName, Resource.NodeIsNotNamedName, Resource.ExpectedTheOnlyNodeToBeNamedNameButFoundThatThisOneWasNamedName);
            
            string name = node.Attributes[0].Value;
            // An empty name gets a LanguageException here, ahead of the constructor's own string
            // check.
            if (name.Length == 0)
            {
                throw new LanguageException(Resource.XmlAttributeNameWasEmpty);
            }

            // The group is created before its items because each item keeps it as parent and
            // derives its code from the group's name.
            TranslationGroup group = new TranslationGroup(name);
            List<TranslationItemSource> translationItems = new List<TranslationItemSource>();

            foreach (XmlNode child in node.ChildNodes)
            {
                // Children other than TranslationItem elements are skipped.
                if (child.Name.Equals(TranslationItemBase.XmlNodeItem, StringComparison.Ordinal))
                {
                    translationItems.Add(TranslationItemSource.FromXml(group, child));
                }
            }

            group.Items = translationItems.AsReadOnly();

            return group;
        }

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>A 32-bit signed integer that indicates whether this instance precedes, follows, or appears in the same position in the sort order as the specified object.</returns>
        public int CompareTo(object obj)
        {
            TranslationGroup group = obj as TranslationGroup;

            // A null or non-group argument compares as equal.
            if (group == null)
            {
                return 0;
            }

            return Name.CompareTo(group.Name);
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
            TranslationGroup item = obj as TranslationGroup;

            if (item == null)
            {
                return false;
            }

            // The ordinal, case-sensitive comparison matches GetHashCode's use of the name alone.
            return Name.Equals(item.Name, StringComparison.Ordinal);
        }
        
        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
        
        /// <summary>
        /// write to xml
        /// </summary>
        /// <param name="writer">target writer</param>
        public void ToXml(XmlTextWriter writer)
        {
            Checks.CheckNotNull(writer, "writer");
            
            writer.WriteStartElement(XmlNodeGroup);
            writer.WriteAttributeString(XmlAttributeName, Name);
            
            foreach (TranslationItemSource item in this.items)
            {
                item.ToXml(writer);
            }
            
            writer.WriteEndElement();
        }
    }
}
