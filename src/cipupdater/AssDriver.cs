/*
 * Device driver record whose file name is the driver name plus ".dll"; for example, "cipdeviceA"
 * gives "cipdeviceA.dll".
 */
namespace cipupdater
{
    internal class AssDriver : NetAssembly
    {
        private readonly string _driverName;
        public AssDriver(string driverName)
        {
            _driverName = driverName;
        }
        public override string GetFilename()
        {
            return $"{_driverName}.dll";
        }
    } /* AssDriver */
}
