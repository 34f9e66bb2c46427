using System;
using System.Linq;
using System.Xml.Linq;

namespace CalneDor.Core.Workflows {
	/// <summary>
	/// Serves as a base class for all data object types.
	/// </summary>
	public abstract class DataObject {
		#region Private : Constants 

		/// <summary>
		/// Name of the XML element that represents <see cref="DataObject">data object</see> within XML.
		/// </summary>
		public const string XmlName = @"DataObject";

		private const string _XmlIdAttributeName = @"id";

		#endregion

		#region Private : Fields 

		private readonly string _id;

		#endregion

		#region Public : Properties 

		/// <summary>
		/// Gets data object unique ID.
		/// </summary>
		public string Id {
			get { return _id; }
		}

		#endregion

		#region Protected : Constructors 

		/// <summary>
		/// Initializes a new instance of the <see cref="DataObject"/> class.
		/// </summary>
		/// <param name="id">The data object unique ID.</param>
		protected DataObject(string id) {
			// Any id rejected by Factory.IsValidId fails here, before it is stored.
			Checks.CheckTrue(Factory.IsValidId(id));
			_id = id;
		}

		#endregion

		#region Static : Methods 

		/// <summary>
		/// Converts the XML representation of a data object to its corresponding strongly-typed instance.
		/// </summary>
		/// <param name="element">The XML element that represents data object.</param>
		public static DataObject FromXml(XElement element) {
			Checks.CheckNotNull(element);
			// Unlike preset properties, data object XML has no namespace. The string converts to a
			// namespace-free XName, so a namespaced element fails this check.
			Checks.CheckEqual<XName>(element.Name, XmlName);
			string id = element.Attribute(_XmlIdAttributeName).Value;
			// The instance is obtained from the id alone. The element body is read only
			// afterwards, by FromXmlInternal.
			DataObject result = Factory.CreateDataObject(id);
			result.FromXmlInternal(element);
			return result;
		}

		#endregion

		#region Public : Methods 

		/// <summary>
		/// Converts the current instance to its corresponding XML representation.
		/// </summary>
		public XElement ToXml() {
			// The element and the id attribute have no namespace, to match what FromXml expects.
			XElement result = new XElement(XmlName, new XAttribute(_XmlIdAttributeName, Id));
			ToXmlInternal(result);
			return result;
		}

		#endregion

		#region Abstract Protected Methods

		/// <summary>
		/// Does the actual parsing of the current instance from its corresponding XML representation.
		/// </summary>
		/// <param name="element">The root XML element corresponding to the current data-object.</param>
		protected abstract void FromXmlInternal(XElement element);

		/// <summary>
		/// Does the actual conversion of the current instance to its corresponding XML representation.
		/// </summary>
		/// <param name="element">The root XML element corresponding to the current data-object.</param>
		protected abstract void ToXmlInternal(XElement element);

		#endregion
	}
}
