namespace CalneDor.SharpStitch
{
    using ComponentOwl.Core.Jobs;

    /// <summary>
    /// Represents event argument object for job progress reporting.
    /// </summary>
    /// <remarks>
    /// This class is used to extend ShowProgressEventArgs class to provide it with SharpStitch-specific features.
    /// </remarks>
    public class SharpStitchShowProgressEventArgs : ShowProgressEventArgs
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SharpStitchShowProgressEventArgs" /> class.
        /// </summary>
        public SharpStitchShowProgressEventArgs() : this(((byte)0), (byte)1)
        {
        }
        #endregion

        #region Additinal Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SharpStitchShowProgressEventArgs" /> class.
        /// </summary>
        public SharpStitchShowProgressEventArgs(byte covered, byte total)
        {            
            // Both counts are bytes, so each can only range from 0 to 255. The parameterless
            // constructor starts at 0 of 1 phases.
            this.PhasesCovered = covered;
            this.PhasesTotal = total;
        }
        #endregion

        #region Private Fields

        /// <summary>
        /// These fields hold the raw counts exactly as they were assigned. Any ratio such as 3 of 4
        /// phases is left for the receiver of these arguments to derive.
        /// </summary>
        private byte phasesCovered;
        private byte phasesTotal;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the progress value.
        /// </summary>
        public byte PhasesCovered
        {
            get
            {
                return this.phasesCovered;
            }

            set
            {
                this.phasesCovered = value;
            }
        }

        /// <summary>
        /// Gets or sets the progress value.
        /// </summary>
        public byte PhasesTotal
        {
            get
            {
                return this.phasesTotal;
            }

            set
            {
                this.phasesTotal = value;
            }
        }

        #endregion
    }
}
