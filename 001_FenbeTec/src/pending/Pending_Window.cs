// TEMPORARY placeholder (issue 9): replace with the real members and delete this file.
using System;
using System.Windows.Controls;
namespace FenbeTec
{
    public sealed partial class MainWindow
    {
        private void BuildHubScreen() { throw new NotImplementedException("pending issue 9"); }
        private void BuildServerPopup() { throw new NotImplementedException("pending issue 9"); }
    }
}
