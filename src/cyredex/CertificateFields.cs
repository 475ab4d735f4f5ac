namespace cyredex
{
    /// <summary>
    /// Exposed by EasyIntegrator.certificateFields; this version has no certificate members.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class CertificateFields
    {
        private EasyIntegrator easyIntegrator;

        internal CertificateFields(EasyIntegrator easyIntegrator)
        {
            this.easyIntegrator = easyIntegrator;
        }
    }
}
