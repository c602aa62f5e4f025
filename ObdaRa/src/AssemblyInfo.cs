using System.Runtime.CompilerServices;

// For mocking internal objects like HttpRequestMessage, HttpResponseMessage, HttpContent, etc. in tests
[assembly: InternalsVisibleTo("ObdaRaTests")]
// For Castle Dynamic Proxy
[assembly: InternalsVisibleTo("DynamicProxyGenAssembly2")]

namespace ObdaRa;

public class AssemblyInfo
{
}
