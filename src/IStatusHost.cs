namespace Teltalor
{
    /// <summary>
    /// What the status window and the status text may ask of the tray: its current picture and the
    /// menu's actions. TrayContext is the one host.
    /// </summary>
    internal interface IStatusHost
    {
        StatusView Snapshot();
        void AccountPublic();
        void ChooseFoldersPublic();
        void HelpPublic();
        void OpenFolderPublic();
        void OpenWebsitePublic();
        void PausePublic();
        void QuickTipsPublic();
        void SettingsPublic();
        void ShareOnlinePublic();
        void ShowFilePublic(string fullPath);
        void SyncNowPublic();
        void ViewActivityPublic();
        void ViewLogPublic();
    }
}
