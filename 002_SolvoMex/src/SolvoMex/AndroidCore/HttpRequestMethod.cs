/*
 * HTTP methods numbered 0 to 6 in declaration order, so HEAD, not GET, is the default value.
 */
namespace SolvoMex.AndroidCore
{
	public enum HttpRequestMethod
	{
		HEAD,
		PUT,
		GET,
		POST,
		OPTIONS,
		DELETE,
		CUSTOM
	}
}
