/*
 * Record for an ActiveX control file; otherwise it keeps base update behavior.
 */
namespace cipupdater
{
    class AssCipwin32 : CustomAssembly
    {
        public override string GetFilename()
        {
            return ("cipwin32.ocx");
        }
    }
}
