/*
 * Holds a projection type, a rotation and a deformation factor as preset data, with string forms
 * for saving and loading through presets. CurrentPreset writes the three values under fixed
 * property names, and SetPresetProperty reads them back one property at a time, so a preset
 * round-trips through those names. The deformation factor is validated on every assignment,
 * including values parsed from presets. Equality and hashing use all three values.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
	public sealed class ProjectionSettings : PresetData, ICloneable, IEquatable<ProjectionSettings>
	{
		public ProjectionSettings() : base(true)
		{
		}

		public ProjectionSettings(Rotation rotation, ProjectionType projectionType, double deformationFactor)
		{
			// Assigning through the properties validates the deformation factor, so an
			// out-of-range value throws here.
			this.Rotation           = rotation;
			this.ProjectionType     = projectionType;
			this.DeformationFactor  = deformationFactor;
		}

		public override Preset DefaultPreset
		{
			get
			{
				var result = new Preset("Default");
				result.SetProperty(ProjectionSettings.PresetNameRotation, Rotation.Empty.ToString());
				// The projection type is stored as its integer value. The factor uses the
				// round-trip "R" format so it parses back to the same double.
				result.SetProperty(ProjectionSettings.PresetNameProjectionType, Convert.ToString((int)ProjectionSettings.DefaultProjectionType, CultureInfo.InvariantCulture));
				result.SetProperty(ProjectionSettings.PresetNameDeformationFactor, Projection.DefaultDeformationFactor.ToString("R", CultureInfo.InvariantCulture));

				return result;
			}
		}

		public override Preset CurrentPreset
		{
			get
			{
				var result = new Preset("Current");
				result.SetProperty(ProjectionSettings.PresetNameRotation, this.Rotation.ToString());
				result.SetProperty(ProjectionSettings.PresetNameProjectionType, Convert.ToString((int)this.ProjectionType, CultureInfo.InvariantCulture));
				result.SetProperty(ProjectionSettings.PresetNameDeformationFactor, this.deformationFactor.ToString("R", CultureInfo.InvariantCulture));

				return result;
			}
		}

		public Rotation Rotation
		{
			get
			{
				return this.rotation;
			}

			set
			{
				this.rotation = value;
			}
		}

		public ProjectionType ProjectionType
		{
			get
			{
				return this.projectionType;
			}

			set
			{
				this.projectionType = value;
			}
		}

		public double DeformationFactor
		{
			get
			{
				return this.deformationFactor;
			}

			set
			{
				// Values outside [2, 12], or non-finite values, throw here; this also stops a
				// preset from loading such a factor.
				Checks.CheckTrue(Projection.IsValidDeformationFactor(value), "deformationFactor");
				this.deformationFactor = value;
			}
		}

		public object Clone()
		{
			var result = new ProjectionSettings();
			this.CopyTo(result);
			return result;
		}

		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, "presetProperty");

			// Names match ordinally and case-sensitively. A name that matches none of the three
			// returns false and changes nothing.
			if (presetProperty.Name.Equals(ProjectionSettings.PresetNameRotation, StringComparison.Ordinal))
			{
				this.Rotation = Rotation.Parse(presetProperty.Value);
				return true;
			}

			if (presetProperty.Name.Equals(ProjectionSettings.PresetNameProjectionType, StringComparison.Ordinal))
			{
				// The cast does not check the enum range; Projection.FromType throws for any value
				// outside its six cases.
				this.ProjectionType = (ProjectionType)int.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.CurrentCulture);
				return true;
			}

			if (presetProperty.Name.Equals(ProjectionSettings.PresetNameDeformationFactor, StringComparison.Ordinal))
			{
				this.DeformationFactor = double.Parse(presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
				return true;
			}

			return false;
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
			{
				return false;
			}

			return this.Equals(obj as ProjectionSettings);
		}

		public override int GetHashCode()
		{
			// Combines the same three fields that Equals compares.
			return this.projectionType.GetHashCode() ^ this.deformationFactor.GetHashCode() ^ this.rotation.GetHashCode();
		}

		#region IEquatable<ProjectionSettings> methods

		bool IEquatable<ProjectionSettings>.Equals(ProjectionSettings projectionSettings)
		{
			if (object.ReferenceEquals(projectionSettings, null))
			{
				return false;
			}

			// The factor is compared exactly, so values that differ only in the last bit are
			// unequal.
			return this.projectionType == projectionSettings.ProjectionType && this.deformationFactor == projectionSettings.DeformationFactor
				&& this.rotation == projectionSettings.Rotation;
		}

		#endregion

		private const ProjectionType DefaultProjectionType = ProjectionType.Spherical;

		private const string PresetNameRotation = "projectionSettings-rotation";
		private const string PresetNameProjectionType = "projectionSettings-projectionType";
		private const string PresetNameDeformationFactor = "projectionSettings-deformationFactor";

		private Rotation rotation;
		private ProjectionType projectionType;
		private double deformationFactor;
	}
}
