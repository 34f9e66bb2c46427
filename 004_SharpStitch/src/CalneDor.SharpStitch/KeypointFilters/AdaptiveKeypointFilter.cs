/*
 * Ranks keypoints by suppression radius, the squared distance to the nearest clearly stronger
 * keypoint, and returns the strongest followed by the queued keypoints. Inputs no larger than
 * Data.PointCount come back unfiltered.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;

using CalneDor.SharpStitch;

///<summary>
/// Adaptively, non-maximally suppresses keypoints.
/// </summary>
internal sealed class AdaptiveKeypointFilter : KeypointFilter
{
	public override ReadOnlyCollection<Keypoint> FilterKeypoints(ReadOnlyCollection<Keypoint> keypoints,
		int imageWidth, int imageHeight)
	{
		Checks.CheckCollection(keypoints, StringTable.Get(8776));
		Checks.CheckTrue(imageWidth > 0, StringTable.Get(11291));
		Checks.CheckTrue(imageHeight > 0, StringTable.Get(11272));

		const double c = 0.90;
		
		if (Data.PointCount >= keypoints.Count)
		{
			return new ReadOnlyCollection<Keypoint>(keypoints);
		}
		
		// sort keypoints
		List<Keypoint> sorted = new List<Keypoint>(keypoints);
		
		sorted.Sort();
		
		// pick the strongest keypoint
		List<Keypoint> suppressed = new List<Keypoint>();
		
		// With PointCount of 1 or less, only this keypoint is returned.
		suppressed.Add(sorted[0]);
		
		// supress other keypoints
		if (Data.PointCount > 1)
		{
			PriorityQueue<double, Keypoint> queue =
				new PriorityQueue<double, Keypoint>(Data.PointCount - 1);
			
			for (int i = 1; i < sorted.Count; ++i)
			{
				Keypoint keypoint = sorted[i];
				Point location = keypoint.Location;
				double strength = keypoint.Strength;
				double radiusSquared = double.MaxValue;
				
				for (int j = 0; j < i; ++j)
				{
					Keypoint keypointInner = sorted[j];
					Point locationInner = keypointInner.Location;
					double strengthInner = keypointInner.Strength;
					
					// Relies on strongest-first order: once the keypoint reaches 90% of an earlier
					// one, it does so for all later ones, so the scan stops; 0.8 counts against
					// 1.0 but stops at 0.85.
					if (strength >= strengthInner * c)
					{
						break;
					}
					
					double dx = location.X - locationInner.X;
					double dy = location.Y - locationInner.Y;
					
					radiusSquared = System.Math.Min(radiusSquared, dx * dx + dy * dy);
				}
				
				// a keypoint without a much stronger one keeps the infinite radius and goes first
				queue.Enqueue(-radiusSquared, keypoint);
			}
			foreach (Keypoint keypoint in queue)
			{
				suppressed.Add(keypoint);
			}
		}
		
		return suppressed.AsReadOnly();
	}
}
