using System;

namespace Valnorio.Patcher
{
    /// <summary>
    /// File and folder names the verifier leaves alone and the journal uses. The staging folder, the
    /// version file and the crash log are the hidden names Updater and Program write.
    /// </summary>
    public static class Constants
    {
        public const String PatcherFile = "Valnorio.Patcher.exe";
        public const String PatchLauncherFile = "PatchLauncher.exe";
        public const String PatchExeFile = "Patch.exe";
        public const String PatchUpdaterFile = "PatchUpdater.exe";
        public const String BuggTracker = "BuggTracker.exe";
        public static readonly String VersionFile = TamperGuard.GetString(-2071580045);
        public static readonly String PatchLogFile = TamperGuard.GetString(-2071579887);
        public static readonly String LocalPatchDir = TamperGuard.GetString(-2071580090);
        public const String PatchJournalFile = "_journal.log";
        public const String BackupExt = ".old";
        public const String PatchFileGlob = "*" + BackupExt;
    }
}
