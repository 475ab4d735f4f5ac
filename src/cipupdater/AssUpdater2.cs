/*
 * Updater executable record that installs by moving the downloaded file to UpdaterPath under a
 * "New"-prefixed name. It replaces any earlier staged copy and reports itself as never locked.
 */
namespace cipupdater
{
    class AssUpdater2 : CustomAssembly
    {
        public override string GetFilename()
        {
            return ("ChargeItProUpdater2.exe");
        }

        public override bool IsLocked()
        {
            return false;
        }

        public override bool UpdateAssembly(string downloadPath)
        {
            var updaterPath = $"{downloadPath}{GetFilename()}";
            var newUpdaterPath = $"{AppData.UpdaterPath}New{GetFilename()}";
            if (FS.File.Exists(newUpdaterPath))
                FS.File.Delete(newUpdaterPath);
            FS.File.Move(updaterPath, newUpdaterPath);
            return true;
        }
    }
}
