// net48 没有 SupportedOSPlatformAttribute（.NET 5+ 才有），在此声明一次供编译。
namespace System.Runtime.Versioning
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true, Inherited = false)]
    internal sealed class SupportedOSPlatformAttribute : Attribute
    {
        /// <summary>
        /// The constructor stores nothing; the platform name given at each use is accepted and
        /// discarded.
        /// </summary>
        public SupportedOSPlatformAttribute(string platformName) { }
    }
}
