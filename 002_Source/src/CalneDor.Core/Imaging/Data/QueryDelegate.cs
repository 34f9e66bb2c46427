/*
 * Callback signature that takes a Query and returns nothing.
 */
namespace CalneDor.Core.Imaging.Data
{
	public delegate void QueryDelegate(Query query);
}
