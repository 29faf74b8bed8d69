using System.Windows.Controls;

namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        // Settings page labels refreshed after a patch (MainWindow.Patching.cs); null until a page builds them.
        private TextBlock _iniLblPath;
        // Set where the gateway is probed (MainWindow.GameLaunch.cs); read after a patch.
        private bool _gatewayReachable;

        private void RefreshIniLabels() { _iniLblPath.Text = _iniPath; }

        private void UpdateInstallPathDisplay() { _iniLblPath.ToolTip = _clientDir; }

        private void UpdateAuthInstallHint()
        {
            if (_authPatchLbl != null && UxFirstRunInstaller.NeedsInstall(_clientDir))
                _authPatchLbl.Text = L.T("Oyun dosyaları eksik: kurulum gerekli.", "Game files are missing: installation needed.");
        }
    }
}
