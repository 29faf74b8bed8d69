// TEMPORARY placeholder (issue 9): replace with the real members and delete this file.
using System;
using System.Windows.Controls;
namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        private void BuildHubScreen() { throw new NotImplementedException("pending issue 9"); }
        private void BuildServerPopup() { throw new NotImplementedException("pending issue 9"); }
        private void SaveCredentials(string id, string pw, bool remember, string mode) { throw new NotImplementedException("pending issue 9"); }
        private int entryModeIndex;
        private PasswordBox _authPinInput;
        private TextBlock _iniLblPath;
        private void RefreshIniLabels() { throw new NotImplementedException("pending issue 9"); }
        private void UpdateInstallPathDisplay() { throw new NotImplementedException("pending issue 9"); }
        private void UpdateAuthInstallHint() { throw new NotImplementedException("pending issue 9"); }
        private bool _gatewayReachable;
    }
}
