/*
 * Gives the algorithm registry and builds an authenticator for each connection, service and user.
 */
using System.Net;

internal interface ISshClientFactory
{
	IAlgorithmRegistry GetAlgorithmRegistry();

	ISshKeyHandler CreateAuthenticator(ISshConnection connection, EndPoint endPoint, string serviceName, string userName);
}
