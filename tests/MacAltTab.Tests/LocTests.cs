/*
 * Checks that Loc.Set picks the English or Chinese table, that T formats arguments into the
 * template and returns an unknown key unchanged, and that "system" maps a Chinese UI culture to
 * zh-CN and any other culture tested to en-US.
 */
using System.Globalization;
using Xunit;

namespace MacAltTab.Tests;

public class LocTests
{
    [Fact]
    public void SetPicksTheTableThatTranslates()
    {
        Loc.Set("en-US");
        Assert.Equal("Settings...", Loc.T("TraySettings"));
        Assert.Equal("Window 2/3", Loc.T("WindowInfo", 2, 3));

        Loc.Set("zh-CN");
        Assert.Equal("设置...", Loc.T("TraySettings"));
        Assert.Equal("窗口 2/3", Loc.T("WindowInfo", 2, 3));

        Assert.Equal("NoSuchKey", Loc.T("NoSuchKey"));
    }

    [Fact]
    public void SystemFollowsTheUiCulture()
    {
        // The culture is saved and restored in finally so the change cannot leak into later tests
        // on this thread.
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            Loc.Set("system");
            Assert.Equal("zh-CN", Loc.Language);

            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Loc.Set("system");
            Assert.Equal("en-US", Loc.Language);
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}
