// TEMPORARY placeholder (issue 10): replace with the real members and delete this file.
using System;
using System.Windows;
namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        private void StartRegionDetectionAsync() { throw new NotImplementedException("pending issue 10"); }
        private void LoadGeoCache() { throw new NotImplementedException("pending issue 10"); }
        private void PersistSelectedServer(bool manual) { throw new NotImplementedException("pending issue 10"); }
        private string ServerDisplayName(GameServerNode n) { throw new NotImplementedException("pending issue 10"); }
        private void RefreshServerChipUi() { throw new NotImplementedException("pending issue 10"); }
        private UIElement MakeCountryFlagBadge(string flagCode) { throw new NotImplementedException("pending issue 10"); }
    }
}
