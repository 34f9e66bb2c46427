/*
 * Holds the settings for a rendering job: interpolation, mask maker, blender type and blender
 * data, rendering options, background color, the node indices to render and projection settings.
 * It also converts them to and from presets. DefaultPreset and CurrentPreset write the renderer's
 * own properties as strings, then merge in the projection settings' preset and, if it exists, the
 * blender data's preset. SetPresetProperty reads properties back by ordinal name match and passes
 * names it does not recognize first to the blender data, then to the projection settings. Because
 * setting BlenderType replaces the blender data, blender-specific properties only reach the final
 * blender data object if they are applied after the blender-type property.
 */
using System;
using System.Drawing;
using ComponentOwl.Core;
using ComponentOwl.Core.Collections;
using ComponentOwl.Core.Jobs;
using ComponentOwl.Core.Presets;
using CalneDor.Core.Pictures;

namespace CalneDor.SharpStitch
{
	// RendererData
	public sealed class RendererData : PresetData, IJobData, ICloneable
	{
		public const InterpolatorType DefaultInterpolatorType = InterpolatorType.Bilinear;
		public const MaskMakerType DefaultMaskMakerType = MaskMakerType.Image;
		public const BlenderType DefaultBlenderType = BlenderType.TwoBand;
		public const RenderingOptions DefaultRenderingOptions = RenderingOptions.Mosaic;
		public static readonly Color DefaultBackgroundColor = Color.Black;

		private const string InterpolatorTypePropertyName = "renderer-interpolatorType";
		private const string MaskMakerTypePropertyName = "renderer-maskMakerType";
		private const string BlenderTypePropertyName = "renderer-blenderType";
		private const string RenderingOptionsPropertyName = "renderer-renderingOptions";
		private const string BackgroundColorPropertyName = "renderer-backgroundColor";

		private InterpolatorType m_interpolatorType = DefaultInterpolatorType;
		private MaskMakerType m_maskMakerType = DefaultMaskMakerType;
		private BlenderType m_blenderType = DefaultBlenderType;
		private RenderingOptions m_renderingOptions = DefaultRenderingOptions;
		private Color m_backgroundColor = DefaultBackgroundColor;
		private ReadOnlySet<int> m_nodeIndices = new ReadOnlySet<int>();
		/// <summary>
		/// Starts in step with the default blender type, and the BlenderType setter keeps it in
		/// step afterwards. The preset code still allows it to be null.
		/// </summary>
		private BlenderData m_blenderData = BlenderData.FromType(DefaultBlenderType);
		private ProjectionSettings m_projectionSettings = new ProjectionSettings();

		// IPreset
		public override Preset DefaultPreset
		{
			get
			{
				Preset preset = new Preset(ResourceStrings.DefaultPresetName);
				preset.SetProperty(InterpolatorTypePropertyName, DefaultInterpolatorType.ToString());
				preset.SetProperty(MaskMakerTypePropertyName, DefaultMaskMakerType.ToString());
				preset.SetProperty(BlenderTypePropertyName, DefaultBlenderType.ToString());
				preset.SetProperty(RenderingOptionsPropertyName, DefaultRenderingOptions.ToString());
				// The color is stored as an invariant-culture string so that SetPresetProperty can
				// parse it back with ConvertFromInvariantString whatever the current culture is.
				preset.SetProperty(BackgroundColorPropertyName, new ColorConverter().ConvertToInvariantString(DefaultBackgroundColor));
				// The sub-presets are merged after the renderer's own properties. The blender
				// preset is skipped when there is no blender data.
				preset.Merge(m_projectionSettings.DefaultPreset);
				if (m_blenderData != null)
				{
					preset.Merge(m_blenderData.DefaultPreset);
				}
				return preset;
			}
		}

		// IPreset
		public override Preset CurrentPreset
		{
			get
			{
				Preset preset = new Preset(ResourceStrings.CurrentPresetName);
				preset.SetProperty(InterpolatorTypePropertyName, InterpolatorType.ToString());
				preset.SetProperty(MaskMakerTypePropertyName, MaskMakerType.ToString());
				preset.SetProperty(BlenderTypePropertyName, BlenderType.ToString());
				preset.SetProperty(RenderingOptionsPropertyName, RenderingOptions.ToString());
				// Reads through the public properties, so the preset reflects whatever the setters
				// last accepted.
				preset.SetProperty(BackgroundColorPropertyName, new ColorConverter().ConvertToInvariantString(BackgroundColor));
				preset.Merge(m_projectionSettings.CurrentPreset);
				if (m_blenderData != null)
				{
					preset.Merge(m_blenderData.CurrentPreset);
				}
				return preset;
			}
		}

		// Interpolation type
		public InterpolatorType InterpolatorType
		{
			get
			{
				return m_interpolatorType;
			}
			set
			{
				m_interpolatorType = value;
			}
		}

		// Mask maker type
		public MaskMakerType MaskMakerType
		{
			get
			{
				return m_maskMakerType;
			}
			set
			{
				m_maskMakerType = value;
			}
		}

		// Blender type
		public BlenderType BlenderType
		{
			get
			{
				return m_blenderType;
			}
			set
			{
				m_blenderType = value;
				// Swaps in the object that BlenderData.FromType returns for the new type. Settings
				// made on the previous blender data object do not carry over to it.
				m_blenderData = BlenderData.FromType(value);
			}
		}

		// Rendering options
		public RenderingOptions RenderingOptions
		{
			get
			{
				return m_renderingOptions;
			}
			set
			{
				m_renderingOptions = value;
			}
		}

		// Background color
		public Color BackgroundColor
		{
			get
			{
				return m_backgroundColor;
			}
			set
			{
				// Rejects only Color.Empty. Any real color, such as Color.Black, is accepted.
				Checks.CheckFalse(value.IsEmpty, ResourceStrings.ColorIsEmpty);
				m_backgroundColor = value;
			}
		}

		// Node indices to render
		public ReadOnlySet<int> NodeIndices
		{
			get
			{
				return m_nodeIndices;
			}
			set
			{
				Checks.CheckNotNull(value, ResourceStrings.ArgumentIsNull);
				// Each index must be non-negative, and an empty set is allowed. No upper bound is
				// checked here.
				foreach (int index in value)
				{
					Checks.CheckTrue(index >= 0, ResourceStrings.ValueIsNotWithinBounds);
				}
				m_nodeIndices = value;
			}
		}

		// Blender data
		public BlenderData BlenderData
		{
			get
			{
				return m_blenderData;
			}
		}

		// Projection settings
		public ProjectionSettings ProjectionSettings
		{
			get
			{
				return m_projectionSettings;
			}
			set
			{
				// Null is refused, so the preset code can call m_projectionSettings without a null
				// check.
				Checks.CheckNotNull(value, ResourceStrings.ArgumentIsNull);
				m_projectionSettings = value;
			}
		}

		// IJobData
		public object Tag
		{
			get;
			set;
		}

		// ICloneable
		public object Clone()
		{
			RendererData that = new RendererData();
			// Goes through the validating setter and assigns the same set instance, so the clone
			// and the original share one ReadOnlySet. The remaining settings are left to CopyTo.
			that.NodeIndices = this.NodeIndices;
			this.CopyTo(that);
			return that;
		}

		// IPreset
		public override bool SetPresetProperty(PresetProperty presetProperty)
		{
			Checks.CheckNotNull(presetProperty, ResourceStrings.ArgumentIsNull);

			if (presetProperty.Name.Equals(InterpolatorTypePropertyName, StringComparison.Ordinal))
			{
				// Enum.Parse throws for a name it does not recognize. Assigning through the
				// property runs the setter's side effects, which for the blender type means
				// replacing the blender data.
				this.InterpolatorType = (InterpolatorType)Enum.Parse(typeof(InterpolatorType), presetProperty.Value);
				return true;
			}
			if (presetProperty.Name.Equals(MaskMakerTypePropertyName, StringComparison.Ordinal))
			{
				this.MaskMakerType = (MaskMakerType)Enum.Parse(typeof(MaskMakerType), presetProperty.Value);
				return true;
			}
			if (presetProperty.Name.Equals(BlenderTypePropertyName, StringComparison.Ordinal))
			{
				this.BlenderType = (BlenderType)Enum.Parse(typeof(BlenderType), presetProperty.Value);
				return true;
			}
			if (presetProperty.Name.Equals(RenderingOptionsPropertyName, StringComparison.Ordinal))
			{
				this.RenderingOptions = (RenderingOptions)Enum.Parse(typeof(RenderingOptions), presetProperty.Value);
				return true;
			}
			if (presetProperty.Name.Equals(BackgroundColorPropertyName, StringComparison.Ordinal))
			{
				// Mirrors the invariant-string conversion used in the presets. The BackgroundColor
				// setter still rejects an empty color.
				this.BackgroundColor = (Color)new ColorConverter().ConvertFromInvariantString(presetProperty.Value);
				return true;
			}
			// The checks run in a fixed order: the renderer's own names, then the blender data,
			// then the projection settings. The first handler that returns true claims the
			// property.
			if (m_blenderData != null && m_blenderData.SetPresetProperty(presetProperty))
			{
				return true;
			}
			if (m_projectionSettings.SetPresetProperty(presetProperty))
			{
				return true;
			}
			// False means no handler recognized the property name, and no setting was changed.
			return false;
		}
	}
}
