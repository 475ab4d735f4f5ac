/*
 * Record for a library file; only its fixed file name is customized.
 */
namespace cipupdater
{
    class AssCyredex : CustomAssembly
    {
        public override string GetFilename()
        {
            return ("cyredex.dll");
        }
    }
}
