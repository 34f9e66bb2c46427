using System;
using System.Collections.ObjectModel;

using ComponentOwl.Core;
using ComponentOwl.Core.Collections;

namespace CalneDor.SharpStitch
{
#region  Data

    /// <summary>
    /// Provides an abstract base class for all SharpStitch keypoint filter classes.
    /// </summary>
    public abstract class KeypointFilter
    {
    	/// <summary>
    	/// Initialized here so Data is never null, even before the setter is called.
    	/// </summary>
    	private KeypointFilterData data = new KeypointFilterData();
    
        #region  Properties

        /// <summary>
        /// Gets or sets data filter class needs.
        /// </summary>
        /// <value>
        /// Cannot be a <see langword="null"/>.
        /// </value>
        public KeypointFilterData Data
        {
        	get
        	{
        		return data;
        	}
        	set
        	{
        			// Null is rejected before assignment, so the previous filter data stays in
        			// place when the check fails.
        			Checks.CheckNotNull(value, StringTable.Get(8206));
        		
        			data = value;
        	}
        }

        #endregion

        #region  Methods

        /// <summary>
        /// Gets new instance of <see cref="KeypointFilter"/> or derived classes.
        /// </summary>
        public static KeypointFilter FromType(KeypointFilterType type)
        {
        	// Each call returns a new filter instance; nothing is cached or shared between
        	// callers.
        	switch (type)
        	{
        	case KeypointFilterType.Maximum:
        		return new SortedKeypointFilter();
        		
        	case KeypointFilterType.Area:
        		return new GridKeypointFilter();
        		
        	case KeypointFilterType.Adaptive:
        		return new AdaptiveKeypointFilter();
			}
			
			// Reached for any value with no case above, including integers cast to
			// KeypointFilterType.
			throw new ApplicationException(string.Format(StringTable.Get(9156), type));
        }

		/// <summary>
		/// Filters keypoints according to filter settings.
		/// </summary>
		/// <param name="keypoints">Keypoints to filter</param>
		/// <param name="imageWidth">Width of the image</param>
		/// <param name="imageHeight">Height of the image</param>
		/// <returns>Filtered keypoints</returns>
        public abstract ReadOnlyCollection<Keypoint> FilterKeypoints(
        	ReadOnlyCollection<Keypoint> keypoints, int imageWidth, int imageHeight);

        #endregion
    }

	#endregion
}
