/*
 * Holds the settings of the pairwise recognizer: how many following nodes each node is compared
 * with, and an optional explicit list of node index pairs that replaces that search. Both settings
 * round-trip through presets as invariant-culture strings, with custom pairs written as "a-b"
 * items joined by commas. SetPresetProperty consumes the two names it owns and hands any others to
 * the base class. Values read from a preset pass through the same validating property setters as
 * direct assignments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

using ComponentOwl.Core;
using ComponentOwl.Core.Presets;

namespace CalneDor.SharpStitch
{
    public sealed class PairwiseRecognizerData : RecognizerData
    {
        public PairwiseRecognizerData() {
        }

        /// <summary>
        /// Preset property names under which the two settings are written and later matched
        /// ordinally in SetPresetProperty, so saved presets load only while these stay unchanged.
        /// </summary>
        private const string presetPropPairwiseSearchLimit = "recognizer-pairwise-searchLimit";
        private const string presetPropPairwiseCustomPairs = "recognizer-pairwise-customPairs";
        /// <summary>
        /// Character separating the node indexes
        /// </summary>
        private const char pairSeparator = '-';
        /// <summary>
        /// Separator between pair declarations
        /// </summary>
        private const char pairSeparator2 = ',';

        /// <summary>
        /// Extends the base preset with the two pairwise properties; the default custom pair list
        /// is empty and serializes to an empty string.
        /// </summary>
        public override Preset DefaultPreset
        {
            get
            {
                var preset = base.DefaultPreset;
                preset.SetProperty(presetPropPairwiseSearchLimit,
                    DefaultSearchLimit.ToString(CultureInfo.InvariantCulture));
                preset.SetProperty(presetPropPairwiseCustomPairs, PairsToCommaSeparatedString(DefaultCustomPairs));
                return preset;
            }
        }

        /// <summary>
        /// Built from the live values, so a preset captured here and fed back through
        /// SetPresetProperty restores SearchLimit and CustomPairs.
        /// </summary>
        public override Preset CurrentPreset
        {
            get
            {
                var preset = base.CurrentPreset;
                preset.SetProperty(presetPropPairwiseSearchLimit,
                    SearchLimit.ToString(CultureInfo.InvariantCulture));
                preset.SetProperty(presetPropPairwiseCustomPairs, PairsToCommaSeparatedString(CustomPairs));
                return preset;
            }
        }

        /// <summary>
        /// A fresh instance receives the settings through CopyTo.
        /// </summary>
        public override object Clone()
        {
            var destination = new PairwiseRecognizerData();
            CopyTo(destination);
            return destination;
        }

        /// <summary>
        /// A matched property is parsed and then assigned through its validating setter, so a value
        /// that fails to parse throws rather than returning false.
        /// </summary>
        public override bool SetPresetProperty(PresetProperty presetProperty)
        {
            Checks.CheckNotNull(presetProperty, "presetProperty");
            if (presetProperty.Name.Equals(presetPropPairwiseSearchLimit, StringComparison.Ordinal))
            {
                SearchLimit = int.Parse(presetProperty.Value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                return true;
            }
            if (presetProperty.Name.Equals(presetPropPairwiseCustomPairs, StringComparison.Ordinal))
            {
                CustomPairs = CommaSeparatedStringToPairs(presetProperty.Value);
                return true;
            }
            return base.SetPresetProperty(presetProperty);
        }

        /// <summary>
        /// Reverse operation for
        /// <see cref="CommaSeparatedStringToPairs" />
        /// </summary>
        /// <param name="customPairs">The custom pairs</param>
        /// <returns>String representation of the custom pairs</returns>
        private static string PairsToCommaSeparatedString(ReadOnlyCollection<KeyValuePair<int, int>> customPairs)
        {
            if (customPairs.Count == 0) return string.Empty;
            var pairsStringBuilder = new StringBuilder();
            foreach (var customPair in customPairs)
            {
                pairsStringBuilder.Append(customPair.Key.ToString(CultureInfo.InvariantCulture) + pairSeparator +
                                          customPair.Value.ToString(CultureInfo.InvariantCulture) + pairSeparator2);
            }
            // Every item is followed by a comma, so the last character is dropped: pairs
            // (0,1),(2,3) build "0-1,2-3," and return "0-1,2-3". The empty case returns early
            // because trimming a zero-length builder would request length -1.
            return pairsStringBuilder.ToString(0, pairsStringBuilder.Length - 1);
        }

        /// <summary>
        /// Converts a comma-separated string of pair declarations to custom pairs
        /// </summary>
        /// <param name="text">String representation of the custom pairs</param>
        /// <returns>The custom pairs</returns>
        private static ReadOnlyCollection<KeyValuePair<int, int>> CommaSeparatedStringToPairs(string text)
        {
            // An empty string means no custom pairs, matching what PairsToCommaSeparatedString
            // writes for an empty list.
            if (text.Length == 0) return new ReadOnlyCollection<KeyValuePair<int, int>>(new KeyValuePair<int, int>[0]);
            var customPairs = new List<KeyValuePair<int, int>>();
            var pairStrings = text.Split(pairSeparator2);
            for (var i = 0; i < pairStrings.Length; i++)
            {
                var pairString = pairStrings[i];
                var pairSplit = pairString.Split(pairSeparator);
                // Each item must split into exactly two parts on '-'. A negative index such as
                // "-1-2" (three parts) fails here with a FormatException, and so does the empty
                // item left by a trailing comma.
                if (pairSplit.Length != 2) throw new FormatException("The custom pair declaration is invalid: " + pairString);
                customPairs.Add(new KeyValuePair<int, int>(int.Parse(pairSplit[0], NumberStyles.Integer, CultureInfo.InvariantCulture), int.Parse(pairSplit[1], NumberStyles.Integer, CultureInfo.InvariantCulture)));
            }
            return customPairs.AsReadOnly();
        }

        /// <summary>
        /// The default value for
        /// <see cref="SearchLimit" />
        /// </summary>
        public int DefaultSearchLimit = 1;

        private int _searchLimit;

        public int SearchLimit
        {
            get { return _searchLimit; }
            set
            {
                // The limit must be positive; at zero, the recognizer's pairing loop would produce
                // no pairs.
                Checks.CheckTrue(value > 0, "SearchLimit");
                _searchLimit = value;
            }
        }

        /// <summary>
        /// An empty list makes the recognizer fall back to pairing by SearchLimit.
        /// </summary>
        public static readonly ReadOnlyCollection<KeyValuePair<int, int>> DefaultCustomPairs =
            new ReadOnlyCollection<KeyValuePair<int, int>>(new KeyValuePair<int, int>[0]);

        private ReadOnlyCollection<KeyValuePair<int, int>> _customPairs;

        public ReadOnlyCollection<KeyValuePair<int, int>> CustomPairs
        {
            get { return _customPairs; }
            set
            {
                Checks.CheckNotNull(value, "CustomPairs");
                if (value.Count > 0)
                {
                    // Duplicates are detected by exact key and value, so (0,1) and (1,0) both pass
                    // as distinct pairs.
                    var customPairsTest = new HashSet<KeyValuePair<int, int>>();
                    foreach (var pair in value)
                    {
                        Checks.CheckTrue(pair.Key >= 0, "Custom pair key must be a zero or a positive number");
                        Checks.CheckTrue(pair.Value >= 0, "Custom pair value must be a zero or a positive number");
                        // A node cannot be paired with itself.
                        Checks.CheckNotEqual(pair.Key, pair.Value,
                            "Custom pair key and value must differ.", "a custom pair");
                        Checks.CheckFalse(customPairsTest.Contains(pair),
                            "The custom pair must be unique!");
                        customPairsTest.Add(pair);
                    }
                }
                _customPairs = value;
            }
        }
    }
}
