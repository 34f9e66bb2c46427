using System.Collections.Generic;

using ComponentOwl.Core;

namespace CalneDor.SharpStitch {
	/// <summary>
	/// Correspondence filter.
	/// </summary>
	public sealed class CorrespondenceFilter {
		/// <summary>
		/// Average <see cref="NearNeighbor.DistanceSquared"/> of the second nearest neighbors.
		/// </summary>
		private double _distanceSquaredMinimum;

		/// <summary>
		/// Gets or sets the filter option data.
		/// </summary>
		public CorrespondenceFilterData Data {
			get => _data;
			set {
				Checks.CheckNotNull(value, nameof(value));
				_data = value;
			}
		}

		/// <summary>
		/// The backing field of <see cref="Data"/>.
		/// </summary>
		private CorrespondenceFilterData _data = new CorrespondenceFilterData();



		/// <summary>
		/// Constructs a <see cref="CorrespondenceFilter"/> instance for the specified match dictionary.
		/// </summary>
		/// <param name="correspondenceMatches">match dictionary</param>
		public CorrespondenceFilter(ICollection<NearNeighbor[]> correspondenceMatches) {
			#region Check parameters
			Checks.CheckCollection(correspondenceMatches, nameof(correspondenceMatches));
			// Each match must hold at least two neighbors, because the average below reads
			// match[1].
			foreach (var match in correspondenceMatches)
				Checks.CheckTrue(match.Length >= 2, $"match.{nameof(match.Length)} >= 2");
			#endregion // Check parameters

			// Compute the average of the second closest distances
			_distanceSquaredMinimum = 0.0;
			foreach (var match in correspondenceMatches)
				_distanceSquaredMinimum += match[1].DistanceSquared;
			// Example: second-nearest squared distances of 4 and 12 give an average of 8, which is
			// the denominator used when filtering.
			_distanceSquaredMinimum /= correspondenceMatches.Count;
		}



		/// <summary>
		/// Filters the <paramref name="correspondenceMatches"/> using the 2 nearest neighbors approach.
		/// </summary>
		/// <param name="correspondenceMatches">match dictionary</param>
		public void FilterCorrespondences(Dictionary<int, NearNeighbor[]> correspondenceMatches) {
			#region Check parameters
			Checks.CheckCollection(correspondenceMatches, nameof(correspondenceMatches));
			foreach (var kvp in correspondenceMatches) {
				var indexSource = kvp.Key;
				var matches = kvp.Value;
				Checks.CheckTrue(indexSource >= 0, $"{nameof(indexSource)} >= 0");
				Checks.CheckNotNull(matches, nameof(matches));
				Checks.CheckTrue(matches.Length >= 2, $"match.{nameof(matches.Length)} >= 2");
			}
			#endregion // Check parameters

			// Cache options
			var threshold = Data.Threshold;

			// Extract the indices of those keypoints which we shall discard
			var indicesDiscard = new HashSet<int>();
			// Keys are collected first and removed afterwards, because removing from a Dictionary
			// while enumerating it throws.
			foreach (var kvp in correspondenceMatches) {
				var indexSource = kvp.Key;
				var matches = kvp.Value;

				// Squared nearest distance divided by the average from construction. With an
				// average of 8 and threshold 0.5, a nearest distance of 2 gives 0.25 and is kept,
				// while 4 gives 0.5 and is discarded.
				if (matches[0].DistanceSquared / _distanceSquaredMinimum >= threshold)
					indicesDiscard.Add(indexSource);
			}

			// Discard non-robust matches
			foreach (var indexSource in indicesDiscard)
				correspondenceMatches.Remove(indexSource);
		}
	}
}
