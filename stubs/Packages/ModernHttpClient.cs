// Stand-in for the ModernHttpClient package: its handler is the platform's own HttpClientHandler.
using System.Net.Http;

namespace ModernHttpClient
{
	public class NativeMessageHandler : HttpClientHandler
	{
	}
}
