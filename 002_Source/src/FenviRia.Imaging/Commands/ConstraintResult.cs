/*
 * Constraint outcomes; OK is zero, so an unset ConstraintResult reads as OK.
 */
namespace FenviRia.Imaging.Commands
{
	public enum ConstraintResult
	{
		OK,
		UnsufficientMemory,
		ImagesNotSameSize,
		Other
	}
}
