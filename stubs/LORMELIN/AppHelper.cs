// SCAFFOLD (to be replaced): LORMELIN.Microsoft.AppHelper signatures only.
using System;

namespace LORMELIN.Microsoft
{
    public static class AppHelper
    {
        public static bool InstanceCurrentApp() => throw new NotImplementedException();
    }
}
