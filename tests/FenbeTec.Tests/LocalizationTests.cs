/*
 * Checks that L.T returns its first text for "tr" and its second for "en", with IsEn true, and
 * puts the previous language back afterwards.
 */
using FenbeTec;
using Xunit;

namespace FenbeTec.Tests
{
    public class LocalizationTests
    {
        [Fact]
        public void TextFollowsTheLanguageSwitch()
        {
            string before = L.Lang;
            try
            {
                L.Lang = "tr";
                Assert.Equal("Kapat", L.T("Kapat", "Close"));
                L.Lang = "en";
                Assert.True(L.IsEn);
                Assert.Equal("Close", L.T("Kapat", "Close"));
            }
            finally { L.Lang = before; }
        }
    }
}
