/*
 * Provides the per-search settings objects: a factory that returns the settings type matching a
 * search type, and the kd-tree settings with their preset conversion. KdTreeNnSearchData holds
 * whether the search is approximate and the limit for an approximate search, and KdTreeNnSearch
 * reads both on each Search call. Presets are plain string properties under fixed keys. They are
 * written with the invariant culture and parsed back through the validating setters.
 */
using System;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
  public abstract class NnSearchData : PresetData, ICloneable
  {
    //
    // static methods
    //
    public static NnSearchData FromType (NnSearchType type)
    {
      // Any value other than Linear or KdTree throws, matching NnSearch.FromType.
      switch (type)
      {
        case NnSearchType.Linear: return new LinearNnSearchData ();
        case NnSearchType.KdTree: return new KdTreeNnSearchData ();

        default:
          throw new ApplicationException (String.Format ("Unknown SearchNNType: {0}!", type));
      }
    }

    // abstract methods
    public abstract Object Clone ();
  }

  public sealed class KdTreeNnSearchData : NnSearchData
  {
    //
    // constants
    //
    public const bool DefaultApproximate = true;

    /// <summary>
    /// SearchLimit has no upper bound beyond Int32.MaxValue; only values below 1 are rejected.
    /// </summary>
    public const int MinimumSearchLimit = 1;
    public const int DefaultSearchLimit = 200;

    //
    // constants (keys)
    //
    private const string ApproximateKey = "nnSearch-kdTree-approximate";
    private const string SearchLimitKey = "nnSearch-kdTree-searchLimit";

    //
    // fields
    //
    private bool approximate;
    private int searchLimit;

    //
    // PresetData properties
    //
    public override Preset DefaultPreset
    {
      get
      {
        // Starts from a new named preset, so it holds just these two keys.
        Preset preset = new Preset ("KdTree Defaults");

        preset.SetProperty (ApproximateKey,
                            DefaultApproximate.ToString (CultureInfo.InvariantCulture));

        preset.SetProperty (SearchLimitKey,
                            DefaultSearchLimit.ToString (CultureInfo.InvariantCulture));

        return preset;
      }
    }

    public override Preset CurrentPreset
    {
      get
      {
        Preset preset = new Preset ("KdTree Current");

        // Uses the same keys as DefaultPreset, so either preset can be fed back to
        // SetPresetProperty.
        preset.SetProperty (ApproximateKey,
                            Approximate.ToString (CultureInfo.InvariantCulture));

        preset.SetProperty (SearchLimitKey,
                            SearchLimit.ToString (CultureInfo.InvariantCulture));

        return preset;
      }
    }

    //
    // properties
    //
    public bool Approximate
    {
      get { return approximate; }
      set { approximate = value; }
    }

    public int SearchLimit
    {
      get { return searchLimit; }

      set
      {
        Checks.CheckBounds (value, MinimumSearchLimit, Int32.MaxValue,
                            "value");
        searchLimit = value;
      }
    }

    //
    // ICloneable implementation
    //
    public override Object Clone ()
    {
      KdTreeNnSearchData data = new KdTreeNnSearchData ();

      CopyTo (data);
      return data;
    }

    //
    // PresetData implementation
    //
    public override bool SetPresetProperty (PresetProperty presetProperty)
    {
      Checks.CheckNotNull (presetProperty, "presetProperty");

      // Boolean.Parse accepts True or False in any letter case; anything else throws.
      if (presetProperty.Name.Equals (ApproximateKey, StringComparison.Ordinal))
      {
        Approximate = Boolean.Parse (presetProperty.Value);
        return true;
      }

      if (presetProperty.Name.Equals (SearchLimitKey, StringComparison.Ordinal))
      {
        SearchLimit = Int32.Parse (presetProperty.Value, NumberStyles.Integer,
                                   CultureInfo.InvariantCulture);
        return true;
      }

      // Unrecognised keys return false here instead of going to a base class.
      return false;
    }
  }
}
