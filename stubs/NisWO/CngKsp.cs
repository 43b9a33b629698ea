// Stand-in for NisWO.CngKsp: on Windows this registers/unregisters the maker's CNG key storage
// provider. Off Windows there is no CNG and nothing to register, so both calls only log.
namespace NisWO
{
    public static class CngKsp
    {
        public static void Initialize() => API.LauncherAPI.Log("CngKsp.Initialize: no key storage provider to register off Windows");
        public static void Terminate() => API.LauncherAPI.Log("CngKsp.Terminate: nothing to unregister");
    }
}
