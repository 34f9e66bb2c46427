/*
 * Loads every language once, in the static constructor, from an embedded XML resource into a
 * dictionary keyed by normalized name, and offers validated lookups. Lookup methods first check
 * the name's shape with LanguageItem.CheckLanguageName, then look the name up exactly as passed,
 * so only lowercase trimmed names can match the stored keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Xml;
namespace ComponentOwl.Core.Languages {
 public static class LanguageTable {
 #region  Constants  
 private const string resourcePath="ComponentOwl.Core.Resources.LanguageTable.xml";
 private const string elementLanguage="Language";
 #endregion
 #region  Fields 
 private static readonly SortedDictionary<string,LanguageItem> items=new SortedDictionary<string,LanguageItem>();
 #endregion
 #region  Properties 
 /// <summary>
 /// Throws KeyNotFoundException if the resource produced no "en" entry.
 /// </summary>
 public static LanguageItem DefaultLanguageItem{get{return items["en"];}}
 #endregion
 #region  Constructor 
 static LanguageTable() {
  Assembly assembly=Assembly.GetAssembly(typeof(LanguageTable));
  XmlTextReader reader=new XmlTextReader(assembly.GetManifestResourceStream(resourcePath));
  // Disables the resolution of external entities and DTDs while the resource is read.
  reader.XmlResolver=null;
  while(reader.Read())
   if (reader.NodeType==XmlNodeType.Element)
    if (reader.Name.Equals(elementLanguage,StringComparison.Ordinal)) {
     // The language name is the first attribute of each Language element, whatever that attribute
     // is called.
     string name=reader.GetAttribute(0);LanguageItem item;
     // Names that fail validation or have no known culture are skipped; any other exception aborts
     // type initialization.
     try {item=new LanguageItem(name);}catch(ArgumentException) {continue;}
     // Add throws on a duplicate normalized name.
     items.Add(item.Name,item);
    }
  reader.Close();
 }
 #endregion
 #region  Static-Methods 
 public static void CheckLanguageName(string name) {LanguageItem.CheckLanguageName(name);Checks.CheckTrue(items.ContainsKey(name),"Language is unknown !");}
 public static bool ContainsLanguageItem(string name) {LanguageItem.CheckLanguageName(name);return items.ContainsKey(name);}
 /// <summary>
 /// Returns a sorted copy, so callers cannot change the table.
 /// </summary>
 public static ReadOnlyCollection<LanguageItem> GetAllItems() {List<LanguageItem> list=new List<LanguageItem>(items.Values);list.Sort();return list.AsReadOnly();}
 public static LanguageItem GetLanguageItem(string name) {CheckLanguageName(name);return items[name];}
 public static bool TryGetLanguageItem(string name,out LanguageItem languageItem) {LanguageItem.CheckLanguageName(name);return items.TryGetValue(name,out languageItem);}
 #endregion
 }
}
