/*
 * Conversion callbacks from an input to a result: an internal object-to-object form and a public
 * generic TJson-to-TValue form.
 */
namespace LitJson
{
	internal delegate object ImporterFunc (object input);
	public delegate TValue ImporterFunc<TJson, TValue> (TJson input);
}
