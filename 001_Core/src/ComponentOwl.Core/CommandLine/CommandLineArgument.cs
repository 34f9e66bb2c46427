/*
 * Builds a fixed description of one command-line argument from an Argument XML element. Parse
 * reads the name attribute and the optional description and default value attributes. It then
 * hands each child Parameter element to CommandLineParameter.Parse and gathers the results into a
 * dictionary keyed by parameter name. The private constructor, reached only through Parse, stores
 * these values, and the name also goes to the CommandLineEntity base.
 */
using System;
using System.Xml;
using ComponentOwl.Core.Collections;

namespace ComponentOwl.Core.CommandLine
{
	internal sealed class CommandLineArgument : CommandLineEntity
	{
		public const string XmlNodeName = "Argument";
		private const string XmlAttributeName = "name";
		private const string XmlAttributeDescription = "description";
		private const string XmlAttributeDefaultValue = "defaultValue";
		
		/// <summary>
		/// Empty string, not null, when the XML omits the attribute; the same holds for
		/// defaultValue.
		/// </summary>
		private readonly string description;
		private readonly string defaultValue;
		/// <summary>
		/// Keyed by each parameter's normalized name; Parse rejects duplicates before filling it.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, CommandLineParameter> parameters;
		
		public string Description
		{
			get
			{
				return description;
			}
		}
		
		public string DefaultValue
		{
			get
			{
				return defaultValue;
			}
		}
		
		public System.Collections.Generic.Dictionary<string, CommandLineParameter> Parameters
		{
			get
			{
				return parameters;
			}
		}
		
		private CommandLineArgument(
			string name,
			string description,
			string defaultValue,
			System.Collections.Generic.Dictionary<string, CommandLineParameter> parameters)
			: base(name)
		{
			Checks.CheckString(name, XmlAttributeName);
			Checks.CheckNotNull(description, XmlAttributeDescription);
			Checks.CheckNotNull(defaultValue, XmlAttributeDefaultValue);
			Checks.CheckNotNull(parameters, "parameters");
			
			this.description = description;
			this.defaultValue = defaultValue;
			this.parameters = parameters;
		}
		
		public static CommandLineArgument Parse(XmlNode nodeArgument)
		{
			Checks.CheckNotNull(nodeArgument, "nodeArgument");
			Checks.CheckEqual(nodeArgument.Name, XmlNodeName, "nodeArgument.Name", "XmlNodeName");
			
			// Missing and empty names are reported separately: a missing attribute gives the 'not
			// defined' error, while name="" gives the 'empty text' error.
			XmlAttribute attributeName = nodeArgument.Attributes[XmlAttributeName];
			
			if (attributeName == null)
				throw new CommandLineUtilsException(string.Format(
					"Attribute '{0}' not defined in element '{1}'.",
					XmlAttributeName,
					XmlNodeName));
			
			string name = attributeName.Value;
			
			if (string.IsNullOrEmpty(name))
				throw new CommandLineUtilsException(string.Format(
					"Element '{0}' contains attribute '{1}' with empty text.",
					XmlNodeName,
					XmlAttributeName));
			
			// Normalization runs after the emptiness test, so that test applies to the raw
			// attribute text.
			name = CommandLineUtils.NormalizeString(name);
			XmlAttribute attributeDescription = nodeArgument.Attributes[XmlAttributeDescription];
			string description = (attributeDescription != null) ? attributeDescription.Value : string.Empty;
			XmlAttribute attributeDefaultValue = nodeArgument.Attributes[XmlAttributeDefaultValue];
			string defaultValue = (attributeDefaultValue != null) ? attributeDefaultValue.Value : string.Empty;
			
			System.Collections.Generic.Dictionary<string, CommandLineParameter> parameters = new System.Collections.Generic.Dictionary<string, CommandLineParameter>();
			// A bare element name used as an XPath expression selects only direct Parameter
			// children, not deeper descendants.
			XmlNodeList xmlNodeParameters = nodeArgument.SelectNodes(CommandLineParameter.XmlNodeName);
			
			if (xmlNodeParameters != null)
			{
				CommandLineParameter parameter;
				foreach (XmlNode xmlNodeParameter in xmlNodeParameters)
				{
					parameter = CommandLineParameter.Parse(xmlNodeParameter);
					
					// Parameters without a name attribute all get the empty name, so two unnamed
					// Parameter elements in one argument collide here and throw.
					if (parameters.ContainsKey(parameter.Name))
						throw new CommandLineUtilsException(string.Format(
							"Duplicate parameter '{0}' in argument '{1}'.",
							parameter.Name,
							name));
					
					parameters.Add(parameter.Name, parameter);
				}
			}
			
			return new CommandLineArgument(name, description, defaultValue, parameters);
		}
	}
}
