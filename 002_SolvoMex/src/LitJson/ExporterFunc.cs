/*
 * Callbacks that write a value to a JsonWriter: one internal and untyped, one public and generic.
 */
namespace LitJson
{
	internal delegate void ExporterFunc (object obj, JsonWriter writer);
	public delegate void ExporterFunc<T> (T obj, JsonWriter writer);
}
