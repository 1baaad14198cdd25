// Stand-in for the Cimetrix host (CIMControlFramework): the service locator and the material path helper.
using System;

namespace Cimetrix.Library
{
    public static class ServiceLocator<TInterface, TImplementation> where TImplementation : TInterface, new()
    {
        private static readonly Lazy<TInterface> mService = new Lazy<TInterface>(() => new TImplementation());

        public static TInterface Service => mService.Value;
    }

    public static class CxPath
    {
        public static string Combine(string parent, string child) => parent + "/" + child;
    }
}
