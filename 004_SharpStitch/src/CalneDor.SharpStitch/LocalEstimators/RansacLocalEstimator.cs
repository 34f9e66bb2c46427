/*
 * Fits a transform to keypoint correspondences while rejecting outliers by random sampling, and
 * holds the tunable settings for that search. Each trial draws a minimal random sample and fits it
 * with the fast error metric, then scores every other correspondence against a squared distance
 * threshold. The trial with the most inliers is kept, with lower cost breaking ties. With Guided
 * set, the winning inlier set is refitted with the configured metric and grown until it stops
 * improving. RansacLocalEstimatorData supplies Trials, Threshold and Guided and converts them to
 * and from preset properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using ComponentOwl.Core;
using ComponentOwl.Core.Presets;
using CalneDor.SharpStitch;

internal sealed class RansacLocalEstimator : LocalEstimator
{
  public override bool EstimateTransform
    (TransformType transformType,
     GraphNode nodeSource,
     ReadOnlyCollection<Keypoint> keypointsSource,
     ReadOnlyCollection<Keypoint> keypointsTarget,
     ReadOnlyCollection<Correspondence> correspondences,
     out Transform transformEstimated,
     out ReadOnlyCollection<Correspondence> correspondencesFiltered)
  {
    // Requires Data to have been set to a RansacLocalEstimatorData.
    RansacLocalEstimatorData estimatorData = (RansacLocalEstimatorData) Data;
    Transform transform = Transform.FromType (transformType);

    // Besides failing early, this guard keeps the sampling loop below from spinning forever, since
    // that loop needs MinimumSupport distinct indexes.
    if (correspondences.Count < transform.MinimumSupport)
    {
      transformEstimated = null;
      correspondencesFiltered =
        new List <Correspondence> (0).AsReadOnly ();
      return false;
    }

    // A fixed seed makes the sequence of samples, and so the result, the same for the same input
    // on every run.
    Random generator = new Random (0);

    // Distances are compared squared to avoid square roots; with the default threshold 16 the
    // limit is 256.
    double thresholdSquared = estimatorData.Threshold * estimatorData.Threshold;
    int trialCount = estimatorData.Trials;

    List <Correspondence> subset =
      new List <Correspondence> (correspondences.Count);
    HashSet <int> indexesSubsetSource = new HashSet <int> ();
    HashSet <int> indexesSubsetTarget = new HashSet <int> ();

    List <Correspondence> correspondencesBest =
      new List <Correspondence> (correspondences.Count);
    double costBest = Double.MaxValue;

    // transform is reused as scratch on every trial, so the best parameters are copied into this
    // separate clone.
    Transform transformBest = (Transform) transform.Clone ();

    List <Point> locationsSource = new List <Point> (correspondences.Count);
    List <Point> locationsTarget = new List <Point> (correspondences.Count);

    while (trialCount > 0)
    {
      subset.Clear ();
      indexesSubsetSource.Clear ();

      // Draws distinct correspondence indexes; a repeated index is simply drawn again.
      while (subset.Count < transform.MinimumSupport)
      {
        int index = generator.Next (correspondences.Count);

        if (indexesSubsetSource.Contains (index))
          continue;

        subset.Add (correspondences [index]);
        indexesSubsetSource.Add (index);
      }

      // check if all subset keypoints in target are unique
      // this test is to take into account that detector may return multiple keypoints
      // with same location, so we actually may have less keypoints than expected
      indexesSubsetTarget.Clear ();

      foreach (Correspondence correspondence in subset)
      {
        int indexKeypointTarget = correspondence.IndexKeypointTarget;

        if (indexesSubsetTarget.Contains (indexKeypointTarget))
          break; // reject this set of samples

        indexesSubsetTarget.Add (indexKeypointTarget);
      }

      // The loop above stops at the first repeated target keypoint and leaves the set smaller than
      // the sample. A mismatch therefore discards the sample, which still uses up a trial.
      if (subset.Count != indexesSubsetTarget.Count)
      {
        --trialCount;
        continue; // try another subset of correspondences
      }

      locationsSource.Clear ();
      locationsTarget.Clear ();

      foreach (Correspondence correspondence in subset)
      {
        locationsSource.Add (keypointsSource [correspondence.IndexKeypointSource].Location);
        locationsTarget.Add (keypointsTarget [correspondence.IndexKeypointTarget].Location);
      }

      // A failed fit of the minimal sample uses up the trial.
      if (!transform.Estimate (locationsSource, locationsTarget, ErrorMetric.Fast,
            nodeSource.PictureWidthOriginal, nodeSource.PictureHeightOriginal))
      {
        --trialCount;
        continue;
      }

      // evaluate model
      double costCurrent = 0.0;

      // Sampled correspondences are skipped because they are already in subset. Every other
      // correspondence adds its squared error if it is an inlier, or the full squared threshold
      // otherwise, so outliers cost a fixed amount: with threshold 16, an error of 100 adds 100
      // and joins subset, while 400 adds 256.
      for (int index = 0; index < correspondences.Count; index++)
      {
        if (indexesSubsetSource.Contains (index))
          continue; // this correspondence was already counted as inlier

        Correspondence correspondence = correspondences [index];

        Point locationSource = keypointsSource [correspondence.IndexKeypointSource].Location;
        Point locationTarget = keypointsTarget [correspondence.IndexKeypointTarget].Location;
        double cost = GetDistanceSquared (locationSource, locationTarget, transform);

        if (cost < thresholdSquared)
        {
          subset.Add (correspondence);
          costCurrent += cost;
          continue;
        }

        costCurrent += thresholdSquared;
      }

      // check if we need to keep the result
      if ((subset.Count > correspondencesBest.Count) ||
          ((subset.Count == correspondencesBest.Count) && (costCurrent < costBest)))
      {
        // replaced entire list contents with current subset
        correspondencesBest.Clear ();
        // Inlier count decides first and cost only breaks ties, so a trial with more inliers wins
        // even at a higher cost.
        correspondencesBest.AddRange (subset);

        costBest = costCurrent;
        transform.Parameters.CopyTo (transformBest.Parameters);

        if (subset.Count == correspondences.Count)
          break; // since it's highest support possible, we may just stop now
      }

      // Each trial that does not end the search decrements the counter, so at most Trials samples
      // are drawn.
      --trialCount;
    }

    // This stays empty unless some trial passed the uniqueness and fitting checks with a non-empty
    // set.
    if (correspondencesBest.Count == 0)
    {
      transformEstimated = null;
      correspondencesFiltered =
        new List <Correspondence> (0).AsReadOnly ();
      return false;
    }

    if (estimatorData.Guided)
    {
      // From here the index sets hold keypoint indexes rather than correspondence indexes, seeded
      // from the best inliers.
      subset.Clear ();
      indexesSubsetSource.Clear ();
      indexesSubsetTarget.Clear ();

      foreach (Correspondence correspondence in correspondencesBest)
      {
        subset.Add (correspondence);
        indexesSubsetSource.Add (correspondence.IndexKeypointSource);
        indexesSubsetTarget.Add (correspondence.IndexKeypointTarget);
      }

      // Each round refits to all current inliers with the configured metric. It then adds any
      // correspondence whose source and target keypoints are both unused and whose error is under
      // the threshold. A round is kept if the set grew, or kept its size at lower cost; the first
      // round that does neither ends the loop.
      while (true)
      {
        locationsSource.Clear ();
        locationsTarget.Clear ();

        foreach (Correspondence correspondence in subset)
        {
          locationsSource.Add (keypointsSource [correspondence.IndexKeypointSource].Location);
          locationsTarget.Add (keypointsTarget [correspondence.IndexKeypointTarget].Location);
        }

        transform.Estimate (locationsSource, locationsTarget,
          estimatorData.ErrorMetric, nodeSource.PictureWidthOriginal, nodeSource.PictureHeightOriginal);

        double costCurrent = 0.0;
        for (int index = 0; index < correspondences.Count; index++)
        {
          Correspondence correspondence = correspondences [index];

          // check if this correspondence was already counted in subset
          if (indexesSubsetSource.Contains (correspondence.IndexKeypointSource) ||
              indexesSubsetTarget.Contains (correspondence.IndexKeypointTarget))
          continue;

          Point locationSource = keypointsSource [correspondence.IndexKeypointSource].Location;
          Point locationTarget = keypointsTarget [correspondence.IndexKeypointTarget].Location;
          double cost = GetDistanceSquared (locationSource, locationTarget, transform);

          if (cost < thresholdSquared)
          {
            subset.Add (correspondence);
            indexesSubsetSource.Add (correspondence.IndexKeypointSource);
            indexesSubsetTarget.Add (correspondence.IndexKeypointTarget);
            costCurrent += cost;
            continue;
          }

          costCurrent += thresholdSquared;
        }

        // check if we need to keep the result
        if ((subset.Count > correspondencesBest.Count) ||
            ((subset.Count == correspondencesBest.Count) && (costCurrent < costBest)))
        {
          // replaced entire list contents with current subset
          correspondencesBest.Clear ();
          correspondencesBest.AddRange (subset);

          costBest = costCurrent;
          transform.Parameters.CopyTo (transformBest.Parameters);
        }
        else
        {
          // transform may still hold the rejected round's parameters here; transformBest keeps the
          // last accepted ones.
          break;
        }
      }
    }

    // The clone with the best parameters is returned, not the scratch transform.
    transformEstimated = transformBest;
    correspondencesFiltered = correspondencesBest.AsReadOnly ();
    return true;
  }
}


internal sealed class RansacLocalEstimatorData : LocalEstimatorData
{
  public const int MinimumTrials = 10;
  public const int MaximumTrials = 5000;
  public const int DefaultTrials = 250;

  public const double MinimumThreshold = 1.0;
  public const double MaximumThreshold = 1000.0;
  public const double DefaultThreshold = 16.0;
  public const bool DefaultGuided = false;

  private const string TrialsKey = "localEstimator-ransac-trials";
  private const string ThresholdKey = "localEstimator-ransac-threshold";
  private const string GuidedKey = "localEstimator-ransac-guided";

  private int trials;
  private double threshold;
  private bool guided;

  public override Preset DefaultPreset
  {
    get
    {
      Preset preset = base.DefaultPreset;

      preset.SetProperty (TrialsKey,
        DefaultTrials.ToString (CultureInfo.InvariantCulture));

      // The threshold is written with one decimal, so a value such as 16.25 reads back rounded to
      // one place.
      preset.SetProperty (ThresholdKey,
        DefaultThreshold.ToString ("F1", CultureInfo.InvariantCulture));
      preset.SetProperty (GuidedKey,
                          DefaultGuided.ToString (CultureInfo.InvariantCulture));
      return preset;
    }
  }

  public override Preset CurrentPreset
  {
    get
    {
      // Reports the live values under the same keys DefaultPreset uses, so either preset can be
      // read back through SetPresetProperty.
      Preset preset = base.CurrentPreset;

      preset.SetProperty (TrialsKey,
        Trials.ToString (CultureInfo.InvariantCulture));

      preset.SetProperty (ThresholdKey,
        Threshold.ToString ("F1", CultureInfo.InvariantCulture));
      preset.SetProperty (GuidedKey,
                          Guided.ToString (CultureInfo.InvariantCulture));
      return preset;
    }
  }

  public int Trials
  {
    get { return trials; }

    set
    {
      // Out-of-range values are rejected by the check before the field changes, so trials stays
      // within 10 to 5000 once set.
      Checks.CheckBounds (value, MinimumTrials, MaximumTrials, "value");
      trials = value;
    }
  }

  public double Threshold
  {
    get { return threshold; }

    set
    {
      Checks.CheckDouble (value, MinimumThreshold, MaximumThreshold, "value");
      threshold = value;
    }
  }

  public bool Guided
  {
    get { return guided; }
    set
    {
      guided = value;
    }
  }

  public override object Clone ()
  {
    RansacLocalEstimatorData clone = new RansacLocalEstimatorData ();
    CopyTo (clone);
    return clone;
  }

  public override bool SetPresetProperty (PresetProperty presetProperty)
  {
    Checks.CheckNotNull (presetProperty, "presetProperty");

    // Keys match case-sensitively. Values are parsed with the invariant culture and assigned
    // through the setters, so they get the same range checks. Keys not recognised here are passed
    // to the base class.
    if (presetProperty.Name.Equals (TrialsKey, StringComparison.Ordinal))
    {
      Trials = Int32.Parse (presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
      return true;
    }

    if (presetProperty.Name.Equals (ThresholdKey, StringComparison.Ordinal))
    {
      Threshold = Double.Parse (presetProperty.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
      return true;
    }

    if (presetProperty.Name.Equals(GuidedKey,StringComparison.Ordinal))
    {
      Guided = Boolean.Parse(presetProperty.Value);
      return true;
    }

    return base.SetPresetProperty (presetProperty);
  }
}
