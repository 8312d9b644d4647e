/*
 * Contract that turns a ClientRequest into a ClientResponse with one synchronous call.
 */
namespace DNS.Client.RequestResolver
{
	public interface IRequestResolver
	{
		ClientResponse Request( ClientRequest request );
	}
}
