/*
 * Holds the relative blur size for the fast blur blender and maps it to and from a preset
 * property.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using MathNet.Numerics.LinearAlgebra.Double;

using ComponentOwl.Core;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;

using CalneDor.SharpStitch;

internal sealed class FastBlurBlenderData : BlenderData
{
	public const double MinSigmaRelative = 0d;
	public const double MaxSigmaRelative = 1d;

	private const double DefaultSigmaRelative = 0.03125;
	private const string PropertyNameSigmaRelative = "blender-twoBand-sigmaRelative";

	private double _sigmaRelative;

	public override Preset DefaultPreset
	{
		get
		{
			var functionPreset = base.DefaultPreset;
			var strSigmaRelative = PropertyNameSigmaRelative;
			// The "r" format writes a round-trippable string, so parsing it in SetPresetProperty
			// restores the exact double.
			functionPreset.SetProperty(strSigmaRelative, DefaultSigmaRelative.ToString("r"));

			return functionPreset;
		}
	}

	public override Preset CurrentPreset
	{
		get
		{
			var functionPreset = base.CurrentPreset;
			var strSigmaRelative = PropertyNameSigmaRelative;
			functionPreset.SetProperty(strSigmaRelative, SigmaRelative.ToString("r"));

			return functionPreset;
		}
	}

	public double SigmaRelative
	{
		get { return _sigmaRelative; }
		set { _sigmaRelative = value; }
	}

	/// <summary>
	/// Takes only the sigma property, matched by exact ordinal name, and returns false for any
	/// other name. A value that double.Parse rejects throws.
	/// </summary>
	public override bool SetPresetProperty(PresetProperty presetProperty)
	{
		Checks.CheckNotNull(presetProperty, nameof(presetProperty));

		if (presetProperty.Name.Equals(PropertyNameSigmaRelative, StringComparison.Ordinal))
		{
			SigmaRelative = double.Parse(presetProperty.Value);

			return true;
		}

		return false;
	}
}
