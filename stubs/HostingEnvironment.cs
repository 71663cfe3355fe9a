// Stand-in for System.Web.Hosting.HostingEnvironment.Impersonate, which throws under Mono: there is
// no Windows identity to take here, so it does nothing. Declared in the helpers' own namespace, so
// the helpers find it before the one their using directive imports.
using System;

namespace UsersADBrowser.Helpers
{
    public static class HostingEnvironment
    {
        public static IDisposable Impersonate()
        {
            return new NoImpersonation();
        }

        private sealed class NoImpersonation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
