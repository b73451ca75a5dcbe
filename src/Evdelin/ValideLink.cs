namespace Evdelin {
	/// <summary>Link that a <see cref="ValideRefering"/> points to.</summary>
	sealed class ValideLink {
	}
}
