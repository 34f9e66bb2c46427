namespace ComponentOwl.Core.Services {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Xml;
    using System.Xml.XPath;

    /// <summary>
    /// Utility methods for scripts.
    /// </summary>
    /// <remarks>All script response XML documents use the UTF-8 encoding.</remarks>
    public static class ScriptUtils {
        /// <summary>
        /// The name of the XML node that contains the request information or codes.
        /// </summary>
        public const string XmlNodeRequest = "request";
        /// <summary>
        /// The name of the XML node that contains the response information or codes.
        /// </summary>
        public const string XmlNodeResponse = "response";
        /// <summary>
        /// The name of the XML node that contains the script result code.
        /// </summary>
        public const string XmlNodeErrorCode = "errorcode";
        /// <summary>
        /// The name of the XML node that contains the script result message.
        /// </summary>
        public const string XmlNodeErrorMessage = "errormessage";

        #region Methods
        /// <summary>
        /// Encodes the specified request to the script XML-encoded request.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="request"/> is <c>null</c>, its keys or values are <c>null</c>.</exception>
        /// <exception cref="ArgumentException">At least one key in <paramref name="request"/> is not a valid XML element name.</exception>
        public static string EncodeRequest(Dictionary<string, string> request) {
            // All pairs are checked before anything is written, so an invalid key or null value
            // never yields partial output.
            Checks.CheckNotNull(request, "request");
            foreach (var pair in request) {
                var key = pair.Key;
                var value = pair.Value;
                Checks.CheckXmlName(key, "request.Keys");
                Checks.CheckNotNull(value, "request.Values");
            }
            var builder = new StringBuilder();
            using (var stringWriter = new EncodedStringWriter(builder, Encoding.UTF8)) {
                var writer = new XmlTextWriter(stringWriter);
                // No whitespace goes between elements. Example: {"a": "1"} gives the declaration
                // followed by <request><a>1</a></request>.
                writer.Formatting = Formatting.None;
                writer.WriteStartDocument();
                writer.WriteStartElement(XmlNodeRequest);
                foreach (var pair in request) {
                    // Each key becomes an element name and the writer escapes the value. Element
                    // order follows dictionary enumeration, which has no defined order.
                    writer.WriteElementString(pair.Key, pair.Value);
                }
                writer.WriteEndElement();
                writer.WriteEndDocument();
                var requestXml = builder.ToString();
                writer.Close();
                return requestXml;
            }
        }

        /// <summary>
        /// Parses the specified script XML response document.
        /// </summary>
        /// <param name="responseXml">The XML response, encoded in the <c>UTF-8</c> encoding.</param>
        /// <param name="scriptResultCode">The script result code.</param>
        /// <param name="scriptResultMessage">The script result message.</param>
        /// <param name="response">The dictionary of response elements.</param>
        /// <exception cref="ArgumentException"><paramref name="responseXml"/> is <c>null</c> or empty.</exception>
        /// <exception cref="ScriptException">The response XML document is not a valid script response XML document.</exception>
        public static void ParseResponse(string responseXml, out int scriptResultCode, out string scriptResultMessage,
                out Dictionary<string, string> response) {

            Checks.CheckString(responseXml, "responseXml");
            XmlNode responseNode;
            // The overload called here fails for a document whose root is not response, so
            // responseNode is not null below.
            ParseResponse(responseXml, out scriptResultCode, out scriptResultMessage, out responseNode);
            response = new Dictionary<string, string>(responseXml.Length);
            foreach (XmlNode node in responseNode.ChildNodes) {
                // Every child is added, including errorcode and errormessage. Text or comment
                // children are added under names such as "#text". A repeated element name makes
                // Add throw ArgumentException.
                response.Add(node.Name, node.InnerText);
            }
        }

        /// <summary>
        /// Parses the specified script XML response document and gets the value of the node that represents the response.
        /// </summary>
        /// <param name="responseXml">The XML response, encoded in the <c>UTF-8</c> encoding.</param>
        /// <param name="scriptResultCode">The script result code.</param>
        /// <param name="scriptResultMessage">The script result message.</param>
        /// <param name="responseNode">The node that represents the response.</param>
        /// <exception cref="ArgumentException"><paramref name="responseXml"/> is <c>null</c> or empty.</exception>
        /// <exception cref="ScriptException">The response XML document is not a valid script response XML document.</exception>
        public static void ParseResponse(string responseXml, out int scriptResultCode, out string scriptResultMessage, out XmlNode responseNode) {
            Checks.CheckString(responseXml, "responseXml");
            XmlDocument responseDocument;
            ParseResponse(responseXml, out scriptResultCode, out scriptResultMessage, out responseDocument);
            // The other overload already required the root element to be response. The root comes
            // first in document order, so this search returns the root.
            responseNode = responseDocument.SelectSingleNode(String.Format("//{0}", XmlNodeResponse));
        }

        /// <summary>
        /// Parses the specified script XML response document.
        /// </summary>
        /// <param name="responseXml">The XML response, encoded in the <c>UTF-8</c> encoding.</param>
        /// <param name="scriptResultCode">The script result code.</param>
        /// <param name="scriptResultMessage">The script result message.</param>
        /// <param name="responseDocument">The response document, already decoded from <paramref name="responseXml"/>.</param>
        /// <exception cref="ArgumentException"><paramref name="responseXml"/> is <c>null</c> or empty.</exception>
        /// <exception cref="ScriptException">The response XML document is not a valid script response XML document.</exception>
        public static void ParseResponse(string responseXml, out int scriptResultCode, out string scriptResultMessage,
                out XmlDocument responseDocument) {

            Checks.CheckString(responseXml, "responseXml");
            responseDocument = new XmlDocument();
            // With no resolver, DTDs and external entities in the response are not fetched.
            responseDocument.XmlResolver = null;
            try {
                responseDocument.LoadXml(responseXml);
            } catch (XmlException exception) {
                throw new ScriptException("Špatný XML formát v odpovìdi ze skriptu.", exception);
            }
            // The search is relative to the document node, so this matches only when the root
            // element is named response.
            var responseNode = responseDocument.SelectSingleNode(XmlNodeResponse);
            if (responseNode == null) {
                throw new ScriptException(String.Format("The script response does not contain the {0} element.", XmlNodeResponse));
            }
            var codeNode = responseNode.SelectSingleNode(XmlNodeErrorCode);
            // A missing errorcode counts as 0 (Ok). Non-numeric or out-of-range text makes
            // Int32.Parse throw FormatException or OverflowException, not ScriptException.
            scriptResultCode = codeNode != null ? Int32.Parse(codeNode.InnerText) : 0;
            var messageNode = responseNode.SelectSingleNode(XmlNodeErrorMessage);
            // A missing errormessage gives an empty message.
            scriptResultMessage = messageNode != null ? messageNode.InnerText : String.Empty;
            // Only defined codes other than Ok throw. An undefined code such as 2 or -1 returns
            // normally, and the caller must inspect scriptResultCode.
            if (Enum.IsDefined(typeof(ScriptResult), scriptResultCode)) {
                var result = (ScriptResult)scriptResultCode;
                if (result != ScriptResult.Ok) {
                    throw new ScriptException(result, String.Format("{0}: {1}", result, scriptResultMessage));
                }
            }
        }
        #endregion
    }
}
