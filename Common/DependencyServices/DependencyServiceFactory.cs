using Xamarin.Forms;

namespace Common.DependencyServices
{
    /// <summary>
    /// The platform services the shared code uses, as the platform head registered them.
    /// </summary>
    public static class DependencyServiceFactory
    {
        public static IAppSettings AppSettings => DependencyService.Get<IAppSettings>();
        public static IAppUtils AppUtils => DependencyService.Get<IAppUtils>();
        public static IFileSystem FileSystem => DependencyService.Get<IFileSystem>();
        public static IPhotoUtil PhotoUtil => DependencyService.Get<IPhotoUtil>();
    }
}
