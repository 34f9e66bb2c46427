/*
 * Exercises PresetData through a test subclass and checks each Checks guard. BlurData supplies a
 * default preset, reports its fields as a current preset and applies properties one by one,
 * validating the radius as it goes. The first test shows that a freshly built object already holds
 * the default values and that a bad preset falls back to the default.
 */
using System;
using System.Globalization;
using ComponentOwl.Core.Presets;
using Xunit;

public class PresetAndChecksTests
{
	private class BlurData : PresetData
	{
		public double Sigma;
		public int Radius;

		public override Preset DefaultPreset
		{
			get
			{
				Preset preset = new Preset("default");
				preset.SetProperty("sigma", "0.5");
				preset.SetProperty("radius", "2");
				return preset;
			}
		}

		public override Preset CurrentPreset
		{
			get
			{
				Preset preset = new Preset("current");
				// Invariant culture keeps 0.5 from being written with a comma separator, so it
				// parses back in SetPresetProperty.
				preset.SetProperty("sigma", Sigma.ToString(CultureInfo.InvariantCulture));
				preset.SetProperty("radius", Radius.ToString(CultureInfo.InvariantCulture));
				return preset;
			}
		}

		/// <summary>
		/// Returns false for names it does not know; the radius is stored first and then
		/// bounds-checked to 1 to 10, throwing ArgumentOutOfRangeException outside that range.
		/// </summary>
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			if (presetProperty.Name == "sigma")
				Sigma = double.Parse(presetProperty.Value, CultureInfo.InvariantCulture);
			else if (presetProperty.Name == "radius")
			{
				Radius = int.Parse(presetProperty.Value, CultureInfo.InvariantCulture);
				Checks.CheckBounds(Radius, 1, 10, "radius");
			}
			else
				return false;
			return true;
		}
	}

	private sealed class BrokenDefaultData : BlurData
	{
		public override Preset DefaultPreset
		{
			get
			{
				Preset preset = base.DefaultPreset;
				// A default radius of 70 fails the bounds check, so building this subclass throws.
				preset.SetProperty("radius", "70");
				return preset;
			}
		}
	}

	[Fact]
	public void PresetDataTakesTheDefaultThenAMergedPresetAndFallsBackOnABadOne()
	{
		BlurData data = new BlurData();
		Assert.Equal(0.5, data.Sigma);
		Assert.Equal(2, data.Radius);

		// A copy of the current values, merged with a change to radius 7, sets the radius and
		// reads back equal to the preset applied.
		Preset preset = new Preset("user", data.CurrentPreset.Properties);
		Preset changes = new Preset("changes");
		changes.SetProperty("radius", "7");
		preset.Merge(changes);
		data.SetPreset(preset);
		Assert.Equal(7, data.Radius);
		Assert.Equal(data.CurrentPreset, preset);

		changes.SetProperty("radius", "70");
		// Radius 70 is out of bounds: the data falls back to the default radius 2, not to the
		// previous 7.
		data.SetPreset(changes);
		Assert.Equal(2, data.Radius);

		Assert.Throws<ArgumentOutOfRangeException>(() => new BrokenDefaultData());
	}

	[Fact]
	public void ChecksThrowArgumentExceptionsOnBadArguments()
	{
		Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => Checks.CheckNotNull(null, "name")).ParamName);
		Assert.Throws<ArgumentException>(() => Checks.CheckTrue(false, "message"));
		Assert.Throws<ArgumentException>(() => Checks.CheckString("  "));
		Assert.Throws<ArgumentOutOfRangeException>(() => Checks.CheckBounds((short)101, (short)0, (short)100, "quality"));
		Assert.Throws<ArgumentOutOfRangeException>(() => Checks.CheckDouble(double.NaN, "x"));
		// With the extra false argument a value equal to the upper bound 0.9 is refused; the
		// four-argument form accepts it.
		Assert.Throws<ArgumentOutOfRangeException>(() => Checks.CheckDouble(0.9, 0.1, 0.9, false, "threshold"));
		Checks.CheckDouble(0.9, 0.1, 0.9, "threshold");
		Assert.Throws<ArgumentException>(() => Checks.CheckCollection(new int[0], "items"));
		Assert.Throws<ArgumentException>(() => Checks.CheckEqual(1, 2));
		Assert.Throws<ArgumentException>(() => Checks.CheckType("text", typeof(Uri), "value"));
		Assert.Throws<ArgumentException>(() => Checks.CheckEMail("user.example", "eMail"));
		Assert.Throws<ArgumentException>(() => Checks.CheckXmlName("1st", "key"));
		Assert.Throws<ArgumentException>(() => Checks.CheckPathExists("/no/such/file", "path"));
		// The Safe variants report failure as false rather than throwing.
		Assert.False(Checks.CheckPathSafe(""));
		Assert.False(Checks.CheckDirectoryExistsSafe("/no/such/dir"));
		// G is not a hex digit.
		Assert.Throws<ArgumentException>(() => Checks.CheckHexString("0G", 1));
	}
}
