namespace Common.AR
{
    /// <summary>What an AR session reports about itself.</summary>
    public enum ARStatus
    {
        Starting,
        ARCoreNotSupported,
        NotInstalled,
        IsInstalled,
        CameraPermissionNotAvailable,
        NoCamera,
        NotInRoom,
        Error,
        NoRoomInModel,
        RoomInModel,
        Restarting,
        IsTracking
    }

    /// <summary>How far the session's alignment has come: the floor is found, then the user accepts the model's placement.</summary>
    public class ARSessionStatus
    {
        public bool FloorFound { get; set; }
        public bool Done { get; set; }
    }
}
