/*
 * Bundles four values into an immutable record that compares by value.
 */
namespace JalvaTec {
	internal sealed record LabelUpcoming(string Date, string Store, string Content, int Total);
}
