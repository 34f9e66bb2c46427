/*
 * Checks that XmlSettings keeps typed values across a save to a file and a load, and that Language
 * translates only the texts its file holds. Values are addressed by a dotted key or an array of
 * names, and a serialized object is read only when requested as its own type. Each test writes to
 * a temporary file and deletes it in finally.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using ComponentOwl.Core.Languages;
using ComponentOwl.Core.Settings;
using Xunit;

public class SettingsAndLanguageTests
{
	[Fact]
	public void XmlSettingsSavedAndLoadedKeepTheirValues()
	{
		string path = Path.GetTempFileName();
		try
		{
			XmlSettings settings = new XmlSettings();
			settings.SetValue("MainWindow.LastFolder", "/home/user/pictures");
			// A key can be given as an array of names; reading it back uses the same array.
			settings.SetValue(new[] { "Open", "FilterIndex" }, 3);
			settings.SetValue("Window.Bounds", new Rectangle(1, 2, 300, 400));
			settings.Save(path);

			XmlSettings loaded = new XmlSettings();
			loaded.Load(path);

			Assert.Equal("/home/user/pictures", loaded.GetValue<string>("MainWindow.LastFolder"));
			Assert.Equal(3, loaded.GetValue(new[] { "Open", "FilterIndex" }, 0));
			Assert.Equal(new Rectangle(1, 2, 300, 400), loaded.GetValue<Rectangle>("Window.Bounds"));
			// A missing key yields the default passed in.
			Assert.Equal(7, loaded.GetValue("Missing", 7));
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Serializable]
	private sealed class Marker
	{
		/// <summary>
		/// Static count of deserializations, raised by the OnDeserialized callback, shows whether a
		/// read actually deserialized a Marker.
		/// </summary>
		public static int Deserialized;
		public List<string> Names = new List<string> { "a", "b" };

		[OnDeserialized]
		private void Count(StreamingContext context) { Deserialized++; }
	}

	[Fact]
	public void ABinaryValueIsReadOnlyAsTheTypeAskedFor()
	{
		string path = Path.GetTempFileName();
		try
		{
			XmlSettings settings = new XmlSettings();
			settings.SetValue("Marker", new Marker());
			settings.SetValue("Names", new[] { "x", "y" });
			settings.Save(path);

			XmlSettings loaded = new XmlSettings();
			loaded.Load(path);
			Marker.Deserialized = 0;
			// Asked for as string[], the Marker value gives null and the counter stays 0: no
			// deserialization took place.
			Assert.Null(loaded.GetValue<string[]>("Marker"));
			Assert.Equal(0, Marker.Deserialized);

			// Reloading starts again from the saved file before reading the value as Marker, which
			// deserializes it exactly once.
			loaded.Load(path);
			Assert.Equal(new[] { "a", "b" }, loaded.GetValue<Marker>("Marker").Names);
			Assert.Equal(1, Marker.Deserialized);
			Assert.Equal(new[] { "x", "y" }, loaded.GetValue<string[]>("Names"));
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void LanguageTranslatesTheTextsItHoldsAndKeepsTheOthers()
	{
		Language english = new Language();
		Assert.Equal("en", english.Name);
		// The default language is en and returns the text unchanged.
		Assert.Equal("Open", english.Translate("Open", "MainWindow"));

		string path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, string.Format(
				"<Language name=\"cs\"><TranslationItem code=\"{0}\" text=\"Otevřít\" /></Language>",
				TranslationItemSource.GetCode("Open", "MainWindow")));
			Language czech = Language.FromFile(path, true);

			Assert.Equal("Otevřít", czech.Translate("Open", "MainWindow"));
			Assert.Equal("Open", czech.Translate("Open", "FeedbackDialog"));
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void AnUnknownLanguageFileIsRefused()
	{
		string path = Path.GetTempFileName();
		try
		{
			File.WriteAllText(path, "<Language name=\"xx\" />");
			// A file naming the unknown language xx is refused; the two names checked next pass
			// without throwing.
			Assert.Throws<LanguageException>(() => Language.FromFile(path, true));
			LanguageItem.CheckLanguageName("el-grec");
			LanguageItem.CheckLanguageName("ell-grec");
		}
		finally
		{
			File.Delete(path);
		}
	}
}
