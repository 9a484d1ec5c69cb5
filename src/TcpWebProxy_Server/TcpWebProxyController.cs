using System.Security;
using System.Threading.Tasks;

using TcpWebProxy_API;

namespace TcpWebProxy_Server
{
    /// <summary>
    /// The proxy's Web API controller, served at API/TcpWebProxy/{action}. Every action but
    /// TestConnectionAsync needs a signed-in caller; otherwise the base answers 401.
    /// </summary>
    public class TcpWebProxyController : TcpWebProxyControllerBase
    {
        public TcpWebProxyController()
            : base(new TcpWebProxyServer())
        {
            PreMethodHandler = (methodName) =>
            {
                if (methodName != "TestConnectionAsync" && (User == null || !User.Identity.IsAuthenticated))
                    throw new SecurityException("The caller is not signed in!");
                return Task.FromResult(0);
            };
        }
    }
}
