/*
 * Callback signature taking one untyped state object and returning nothing.
 */
namespace RenneDor
{
	public delegate void OnEndingDialog(object state);
}
