namespace cyredex
{
    /// <summary>
    /// Exposed by EasyIntegrator.utilities; this version has no utility members.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class Utilities
    {
        private EasyIntegrator easyIntegrator;

        internal Utilities(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
        }
    }
}
