/*
 * Holds only the native library's file name, as a private constant.
 */
namespace iExplorer.Device_Manager
{
    class IDeviceLibrary
    {
        private const string DLLPath = "IDeviceLibrary.dll";
    }
}
