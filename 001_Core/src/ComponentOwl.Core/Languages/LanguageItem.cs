/*
 * Describes one language by a normalized name, its English and native culture names, and a flag
 * image read from the embedded resources. It also validates language-name strings.
 * CheckLanguageName accepts only a few shapes, and NormalizeLanguageName lowercases the name and
 * rewrites the "-gre"/"-grb" suffixes. Instances compare by English display name and are equal by
 * normalized name.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Drawing;
namespace ComponentOwl.Core.Languages {
 public sealed class LanguageItem : IComparable {
 public  const int MaximumIconSize=16;
 private readonly string displayNameEnglish;
 public string DisplayNameEnglish{get{return displayNameEnglish;}}
 private readonly string displayNameNative;
 public string DisplayNameNative{get{return displayNameNative;}} 
 private readonly Image icon;
 public Image Icon {
  get {
   return this.icon;
  }
 }
 private readonly string name;
 public string Name{get{return name;}} 
 public LanguageItem(string name) {
  Checks.CheckString(name,"name");
  // Throws an ArgumentException for a culture name .NET does not know; LanguageTable relies on
  // this to skip entries.
  CultureInfo ci=CultureInfo.GetCultureInfo(name);
  string[] locale=name.Split('-');
  this.name=NormalizeLanguageName(locale.Length==2 ? locale[0] : locale[0]+'-'+locale[1]);      
  // The flag resource is chosen by the last hyphen-separated part, lowercased, e.g. "de-AT" loads
  // flag-at.gif.
  icon=Image.FromStream(Assembly.GetAssembly(typeof(LanguageItem)).GetManifestResourceStream("ComponentOwl.Core.Resources.flag-"+locale[locale.Length-1].ToLowerInvariant()+".gif"));
  this.displayNameEnglish=ci.EnglishName;this.displayNameNative=ci.NativeName;
 }
 public static void CheckLanguageName(string name) {
  Checks.CheckString(name,"name");
  // The checks run on the trimmed lowercase form, so "EN " passes.
  name=name.Trim().ToLowerInvariant();
  Checks.CheckBounds(name.Length,2,8,"Length");
  // Accepted shapes are two or three letters, or those letters followed by "-gre" or "-grb" plus
  // one trailing character (lengths 7 and 8); lengths 4 to 6 fall to the default and throw.
  switch(name.Length) {
    case 2: Checks.CheckTrue(name[0]>='a' && name[0]<='z',"First-Char is wrong (xx)");Checks.CheckTrue(name[1]>='a' && name[1]<='z',"Sec-Char is wrong (xx)");break;
    case 3: Checks.CheckTrue(name[0]>='a' && name[0]<='z',"First-Char is wrong (xx)");Checks.CheckTrue(name[1]>='a' && name[1]<='z',"Sec-Char is wrong (xx)");Checks.CheckTrue(name[2]>='a' && name[2]<='z',"Thrid-Char is wrong (xxx)");break;
    case 7: Checks.CheckTrue(name[0]>='a' && name[0]<='z',"First-Char is wrong (xx)");Checks.CheckTrue(name[1]>='a' && name[1]<='z',"Sec-Char is wrong (xx)");Checks.CheckTrue(name.Substring(2,4).Equals("-gre",StringComparison.Ordinal) || name.Substring(2,4).Equals("-grb",StringComparison.Ordinal),"Language is unsupported (xx-yy)");break;
    case 8: 
            Checks.CheckTrue(name[0]>='a' && name[0]<='z',"First-Char is wrong (xx)");
            Checks.CheckTrue(name[1]>='a' && name[1]<='z',"Sec-Char is wrong (xx)");
            Checks.CheckTrue(name[2]>='a' && name[2]<='z',"Thrid-Char is wrong (xxx)");
            Checks.CheckTrue(name.Substring(3,4).Equals("-gre",StringComparison.Ordinal) || name.Substring(3,4).Equals("-grb",StringComparison.Ordinal),"Language is unsupported (xxx-yy)");
            break;
    default: throw new ArgumentException("Language-Name is wrong !",name);
  }
 }
 /// <summary>
 /// Example: "AB-GREX" becomes "ab-gr-ex"; names without those suffixes are only trimmed and
 /// lowercased.
 /// </summary>
 public static string NormalizeLanguageName(string name) {CheckLanguageName(name);return name.Trim().ToLowerInvariant().Replace("-gre","-gr-e").Replace("-grb","-gr-b");}
 /// <summary>
 /// The arguments are in reverse order, so List.Sort orders items by English name descending,
 /// ignoring case; a non-LanguageItem compares as equal.
 /// </summary>
 public int CompareTo(object obj) {LanguageItem comp=obj as LanguageItem;if (comp==null) return 0;return string.Compare(comp.DisplayNameEnglish,DisplayNameEnglish,CultureInfo.InvariantCulture,CompareOptions.IgnoreCase);}
 /// <summary>
 /// Equality and the hash both use Name, which keeps them consistent for dictionary keys.
 /// </summary>
 public override bool Equals(object obj) {LanguageItem comp=obj as LanguageItem;if (comp==null) return false;return Name.Equals(comp.Name);}
 public override int GetHashCode() {return Name.GetHashCode();}
 public override string ToString() {return string.Format("{0} ({1})",DisplayNameEnglish,DisplayNameNative);}
 }
}
