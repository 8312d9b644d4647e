/*
 * Internal enum of five conditions; with no explicit values they take 0 to 4 in declaration order.
 */
namespace LitJson
{
	internal enum Condition
	{
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}
}
