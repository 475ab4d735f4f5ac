/*
 * Record for a command-line executable; only its fixed file name differs.
 */
namespace cipupdater
{
    class AssCipCmd : CustomAssembly
    {
        public override string GetFilename()
        {
            return ("CipCmd.exe");
        }
    }
}
