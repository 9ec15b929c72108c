using System;

namespace FM.Service
{
    /// <summary>The app's way to the FM web service: the endpoint and the one client every call goes through.</summary>
    public static class WS
    {
        /// <summary>The server's base URL, e.g. http://127.0.0.1:5080/.</summary>
        public static string EndPoint { get; set; }

        public static MobilePMServiceClient S { get; } = new MobilePMServiceClient();

        /// <summary>The BIM calls share the same server and session.</summary>
        public static MobilePMServiceClient Bim => S;

        /// <summary>What the app shows once a sign-in has completed.</summary>
        public static Action LoginCompletedHandler { get; set; }
    }
}
