using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Evravio.Sdk;

/// <summary>
/// Gives the netstandard2.1 build the ReadAsStringAsync(cancellationToken)
/// overload that .NET 5+ has. The token is only checked up front: a
/// pre-cancelled token throws and anything else reads unconditionally.
/// </summary>
internal static class HttpContentPolyfills
{
    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
    {
        // A cancel that arrives after this check does not stop the read.
        cancellationToken.ThrowIfCancellationRequested();
        return content.ReadAsStringAsync();
    }
}
