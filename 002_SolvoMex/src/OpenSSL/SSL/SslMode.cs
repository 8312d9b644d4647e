/*
 * Mode values are distinct powers of two from 1 to 8, so they can be combined bitwise.
 */
namespace OpenSSL.SSL
{
	enum SslMode
	{
		SSL_MODE_ENABLE_PARTIAL_WRITE = 1,
		SSL_MODE_ACCEPT_MOVING_WRITE_BUFFER = 2,
		SSL_MODE_AUTO_RETRY = 4,
		SSL_MODE_NO_AUTO_CHAIN = 8
	}
}
