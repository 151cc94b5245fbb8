using UnityEngine;
using Echo.Example;
using Xunit;

namespace Echo.Tests
{
    public class LicenseActivationTests : BackendTestBase
    {
        [Fact]
        public void TheLicenceServerRefusesActivatingTheUsersLicence()
        {
            GameObject app = Start(AppRoots.BuildCreate());
            SignIn(app.GetComponent<AuthenticationSystem>(), ANNA_TOKEN);
            var licensing = app.GetComponent<LicenseSystem>();
            int refused = 0, activated = 0;
            licensing.LicenseActivateFail += _ => refused++;
            licensing.LicenseActivateSuccess += _ => activated++;

            licensing.ActivateLicenseUser("anna.devries@demo-hospital.example");

            Assert.True(EngineLoop.RunUntil(() => refused == 1, 500));
            Assert.Equal(0, activated);
        }
    }
}
