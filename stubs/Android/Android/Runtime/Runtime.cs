// Stand-in for Android.Runtime (Xamarin.Android): GeneratedEnumAttribute, ResourceDesignerAttribute,
// ResourceIdManager and AndroidEnvironment's unhandled-exception event.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    /// <summary>Names the application's generated Resource class.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        static int updated;

        /// <summary>
        /// Once per process: calls UpdateIdValues on the application's Resource class (named by its
        /// ResourceDesignerAttribute), which copies the app's resource ids into its libraries' Resource classes.
        /// </summary>
        public static void UpdateIdValues()
        {
            if (Interlocked.Exchange(ref updated, 1) == 1)
                return;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var designer = assembly.GetCustomAttributes<ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
                if (designer == null)
                    continue;
                assembly.GetType(designer.FullName)?.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
                return;
            }
        }
    }

    public sealed class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised when an exception escapes work on the main thread, before the app stops.</summary>
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void RaiseUnhandled(Exception e) => UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(e));
    }
}
