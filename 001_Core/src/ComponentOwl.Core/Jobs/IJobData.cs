using System;

namespace ComponentOwl.Core.Jobs
{
	/// <summary>
	/// The input data of a <see cref="Job"/>.
	/// </summary>
	public interface IJobData : ICloneable
	{
		/// <summary>
		/// Job stores the data in its event arguments as given; it never calls Clone.
		/// </summary>
		object Tag { get; set; }
	}
}
