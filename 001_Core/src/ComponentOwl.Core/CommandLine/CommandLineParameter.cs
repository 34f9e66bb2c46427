/*
 * Represents one parameter of a command-line argument, parsed from a Parameter XML element. Parse
 * reads the optional name attribute and each child Value element into a read-only set. Type then
 * derives the parameter's kind from whether it has a name and which values it allows.
 */
using System;
using System.Xml;
using ComponentOwl.Core.Collections;

namespace ComponentOwl.Core.CommandLine
{
	internal sealed class CommandLineParameter : CommandLineEntity
	{
		public const string XmlNodeName = "Parameter";
		private const string XmlAttributeName = "name";
		private const string XmlNodeValue = "Value";
		
		private readonly ReadOnlySet<string> values;
		
		public ReadOnlySet<string> Values
		{
			get
			{
				return values;
			}
		}
		
		/// <summary>
		/// Example: no values gives Optional; a single empty value gives Optional when unnamed and
		/// OptOptional when named "o"; any other value set, such as {"a","b"}, gives Required when
		/// unnamed and OptRequired when named.
		/// </summary>
		public ParameterKind Type
		{
			get
			{
				if (values.Count == 0)
					return ParameterKind.Optional;
				
				string[] valuesArray = new string[values.Count];
				values.CopyTo(valuesArray);
				
				if ((valuesArray.Length == 1) &&
					(valuesArray[0].Length == 0))
				{
					if (Name.Length == 0)
						return ParameterKind.Optional;
					
					return ParameterKind.OptOptional;
				}
				
				if (Name.Length == 0)
					return ParameterKind.Required;
				
				return ParameterKind.OptRequired;
			}
		}
		
		private CommandLineParameter(string name, ReadOnlySet<string> values)
			: base(name)
		{
			Checks.CheckNotNull(values, "values");
			this.values = values;
		}
		
		public static CommandLineParameter Parse(XmlNode nodeParameter)
		{
			Checks.CheckNotNull(nodeParameter, "nodeParameter");
			Checks.CheckEqual(nodeParameter.Name, XmlNodeName, "nodeParameter.Name", "XmlNodeName");
			
			XmlAttribute attributeName = nodeParameter.Attributes[XmlAttributeName];
			// A missing name attribute yields the empty name, which Type treats as an unnamed
			// parameter.
			string name = (attributeName != null) ? CommandLineUtils.NormalizeString(attributeName.Value) : string.Empty;
			
			Set<string> values = new Set<string>();
			XmlNodeList xmlNodeValues = nodeParameter.SelectNodes(XmlNodeValue);
			
			if (xmlNodeValues != null)
			{
				string value;
				foreach (XmlNode xmlNodeValue in xmlNodeValues)
				{
					value = StringUtils.Normalize(xmlNodeValue.InnerText);
					
					// Duplicates are detected after normalization, so two Value elements whose
					// text normalizes to the same string throw.
					if (values.Contains(value))
						throw new CommandLineUtilsException(string.Format(
							"Duplicate value named '{0}'.",
							value));
					
					values.Add(value);
				}
			}
			
			return new CommandLineParameter(name, new ReadOnlySet<string>(values));
		}
	}
}
