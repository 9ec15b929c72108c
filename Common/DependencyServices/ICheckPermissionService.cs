using System.Threading.Tasks;

namespace Common.DependencyServices
{
    public enum Permission
    {
        Camera,
        Location,
        Photos,
        CAMERA = Camera
    }

    /// <summary>The source a photo is taken from.</summary>
    public enum PhotoMediaType
    {
        CAMERA,
        LIBRARY
    }

    public interface ICheckPermissionService
    {
        /// <summary>Asks the user for the permission unless granted; true when it is granted.</summary>
        Task<bool> RequestPermission(Permission permission);
        /// <summary>Opens the system settings page where the user can change this app's permissions.</summary>
        void OpenPermissionSettings();
    }
}
