using System;
using ComponentOwl.Core;

/// <summary>
/// This class represents a weighted edge between two node indexes.
/// </summary>
internal sealed class WeightedEdge : IComparable<WeightedEdge>, IComparable, IEquatable<WeightedEdge> {
	private readonly int source;
	private readonly int target;
	private readonly int weight;

	public WeightedEdge(int source, int target, int weight) {
		Checks.CheckTrue(source >= 0, "a");
		Checks.CheckTrue(target >= 0, "b");
		// An edge must join two different nodes; a self-loop is rejected here.
		Checks.CheckNotEqual(source, target, "a", "b");
		this.source = source;
		this.target = target;
		this.weight = weight;
	} // end constructor 

	public int Source {
		get {
			return source;
		} // end getter
	}

	public int Target {
		get {
			return target;
		} // end getter
	}

	public int Weight {
		get {
			return weight;
		} // end getter
	} // end property Weight

	/// <summary>
	/// Ordering uses only the weight, while equality uses only the endpoints, so two distinct edges
	/// of equal weight compare as 0.
	/// </summary>
	public int CompareTo(WeightedEdge weightedEdge) {
		Checks.CheckNotNull(weightedEdge, "weightedEdge");
		return weight.CompareTo(weightedEdge.weight);
	} // end method CompareTo

	public int CompareTo(object obj) {
		Checks.CheckType(obj, typeof(WeightedEdge), "obj");
		return CompareTo((WeightedEdge)obj);
	} // end method CompareTo

	public bool Equals(WeightedEdge weightedEdge) {
		return weightedEdge != null && Source.Equals(weightedEdge.Source) && Target.Equals(weightedEdge.Target);
	} // end method Equals

	public override bool Equals(object obj) {
		return obj != null && Equals(obj as WeightedEdge);
	} // end method Equals

	/// <summary>
	/// XOR makes the hash symmetric: edges 1-&gt;2 and 2-&gt;1 hash alike but are not equal, since
	/// Equals keeps the direction.
	/// </summary>
	public override int GetHashCode() {
		return Source.GetHashCode() ^ Target.GetHashCode();
	} // end method GetHashCode
} // end class WeightedEdge
