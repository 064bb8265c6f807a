/*
 * Checks how MessageViewModel turns a desktop action and a global status into a tray notification.
 * The level comes from the status's ResultState unless the action turns SetLevel on. That level
 * picks a relative image path, a style name and a title. The status supplies the subtitle and
 * message text, and the action's font string supplies the size, with a default when it is absent.
 */
using System;
using ServerManagerLibrary;
using ServerManagerTrayIcon;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.TrayIcon
{
    /// <summary>
    /// The tray icon's message model: the level of a message (from the job state, or set by the
    /// action) picks its icon, style and title; the font string of the action sets the size.
    /// </summary>
    public class MessageViewModelTests
    {
        /// <summary>
        /// Unknown and Ignore both fall to the debug look, so every ResultState has a mapping; the
        /// title is the level's name, with OK shown as Information.
        /// </summary>
        [Theory]
        [InlineData(ResultState.Unknown, "/Images/level_debug_large.png", "TrayIconDebugStyle", "Debug")]
        [InlineData(ResultState.Ignore, "/Images/level_debug_large.png", "TrayIconDebugStyle", "Debug")]
        [InlineData(ResultState.OK, "/Images/level_info_large.png", "TrayIconInfoStyle", "Information")]
        [InlineData(ResultState.Warning, "/Images/level_notice_large.png", "TrayIconNoticeStyle", "Notice")]
        [InlineData(ResultState.Critical, "/Images/level_critical_large.png", "TrayIconCriticalStyle", "Critical")]
        [InlineData(ResultState.Error, "/Images/level_error_large.png", "TrayIconErrorStyle", "Error")]
        public void TheJobStatePicksIconStyleAndTitle(ResultState state, string image, string style, string title)
        {
            // The status's Title becomes the SubTitle, while the view model's own Title is the
            // level name.
            var vm = new MessageViewModel(new DesktopActionModel(), new GlobalStatus { State = state, Title = "Disk C:", Message = "92% used" });

            Assert.Equal(image, vm.ImageSource.OriginalString);
            Assert.False(vm.ImageSource.IsAbsoluteUri);
            Assert.Equal(style, vm.ImageStyle);
            Assert.Equal(title, vm.Title);
            Assert.Equal("Disk C:", vm.SubTitle);
            Assert.Equal("92% used", vm.Message);
        }

        /// <summary>
        /// Warning and Success both use the info look while Notice keeps its own, so action levels
        /// do not map one to one onto the status-based looks.
        /// </summary>
        [Theory]
        [InlineData(Level.Trace, "/Images/level_debug_large.png", "TrayIconDebugStyle")]
        [InlineData(Level.Notice, "/Images/level_notice_large.png", "TrayIconNoticeStyle")]
        [InlineData(Level.Warning, "/Images/level_info_large.png", "TrayIconInfoStyle")]
        [InlineData(Level.Success, "/Images/level_info_large.png", "TrayIconInfoStyle")]
        public void ALevelSetOnTheActionOverridesTheJobState(Level level, string image, string style)
        {
            var model = new DesktopActionModel { SetLevel = true, Level = level };
            // The status is Error, so any look other than the error one shows that the action's
            // level won.
            var vm = new MessageViewModel(model, new GlobalStatus { State = ResultState.Error });

            Assert.Equal(level, vm.Level);
            Assert.Equal(image, vm.ImageSource.OriginalString);
            Assert.Equal(style, vm.ImageStyle);
        }

        [Fact]
        public void ALevelOnTheActionCountsOnlyWhenSetLevelIsOn()
        {
            // Level is assigned but SetLevel is left off, so the Critical state still decides the
            // level and style.
            var vm = new MessageViewModel(new DesktopActionModel { Level = Level.Debug }, new GlobalStatus { State = ResultState.Critical });

            Assert.Equal(Level.Critical, vm.Level);
            Assert.Equal("TrayIconCriticalStyle", vm.ImageStyle);
        }

        [Fact]
        public void TheFontDefaultsToFourteenPointsAndFollowsTheAction()
        {
            // With no font string the size falls back to 14; with "…, 9.5pt" the size is read from
            // the string as 9.5.
            var byDefault = new MessageViewModel(new DesktopActionModel(), new GlobalStatus());
            var set = new MessageViewModel(new DesktopActionModel { Font = "Arial, 9.5pt" }, new GlobalStatus());

            Assert.Equal(14f, byDefault.FontSize);
            Assert.Equal(9.5f, set.FontSize);
        }
    }
}
