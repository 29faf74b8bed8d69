// TEMPORARY placeholder (issue 11): replace with the real members and delete this file.
using System;
namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        private static string AskRelay(string line) { throw new NotImplementedException("pending issue 11"); }
        private bool IsFriend(string userId) { throw new NotImplementedException("pending issue 11"); }
        private static string LocalizedPresence(string status, string activity) { throw new NotImplementedException("pending issue 11"); }
        private void RefreshFriendStateBackground(string me) { throw new NotImplementedException("pending issue 11"); }
        private void RefreshChatBadges() { throw new NotImplementedException("pending issue 11"); }
        private void StartChatPolling() { throw new NotImplementedException("pending issue 11"); }
        private void StopChatPolling() { throw new NotImplementedException("pending issue 11"); }
        private void OpenChatWindow(string conv) { throw new NotImplementedException("pending issue 11"); }
        private void CloseChatWindow() { throw new NotImplementedException("pending issue 11"); }
        private void RenderChatAll() { throw new NotImplementedException("pending issue 11"); }
        private void SendChatFromInput() { throw new NotImplementedException("pending issue 11"); }
    }
}
