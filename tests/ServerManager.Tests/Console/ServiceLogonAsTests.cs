using System.Linq;
using ServerManagerLibrary;
using XPlatformShared;
using Xunit;

namespace ServerManager.Tests.Console
{
    /// <summary>Tools, Service Log On As: the document opens once, and signing the service in as a user needs the user's name.</summary>
    [Collection("Service")]
    public class ServiceLogonAsTests
    {
        [Fact]
        public void ServiceLogonAsDocument_OpensOnceAndNeedsAUserNameToSignInAsAUser()
        {
            var vm = MainViewModel.CreateInstance(new string[0], new Logger());
            vm.ViewServiceLogonAsDocument();
            vm.ViewServiceLogonAsDocument();
            var tab = Assert.Single(vm.DocumentVMs.OfType<ServiceLogonAsDocViewModel>()).TabVM;

            Assert.True(tab.LogonAsService);
            Assert.True(tab.Validate());
            tab.LogonAsUser = true;
            Assert.False(tab.LogonAsService);
            Assert.False(tab.Validate());
            tab.UserName = "svc-account";
            Assert.True(tab.Validate());

            vm.CloseDocumentView<ServiceLogonAsDocViewModel>();
            Assert.Empty(vm.DocumentVMs);
        }
    }
}
