/*
 * Tests sign-in through the Session helper: a first sign-in, a later sign-in that should reuse the
 * cached account, the user and device profiles built from it, and how unloading the device with
 * reset affects that cache.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Core;
using UC.Common.Device;
using Xunit;

namespace Device.Graph.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task SignsInThenSilentlyFromTheCacheAndBuildsTheProfiles()
        {
            var session = await Session.SignIn();
            // Username holds the id form while LicensingUsername holds the email address, so
            // swapping the two fails here.
            Assert.Equal("a0000000-0000-0000-0000-00000000000a", session.Credentials.Username);
            Assert.Equal("ann@contoso.test", session.Credentials.LicensingUsername);
            Assert.True(session.Credentials.AccessToken.IsPermanent);
            Assert.Equal(new UserProfile { UserId = "sip:ann@contoso.test", Name = "Ann Archer", Department = "Sales", InternalTel = "12", ExternalTel = "+442079460000" }, session.Profile);

            var device = (await session.Provider.GetDeviceProfiles(session.Credentials)).Single();
            Assert.Equal((DeviceType.TeamsDesktop, "Teams"), (device.DeviceType, device.DialingEndpoints.Single().Name));
            await Assert.ThrowsAsync<NotSupportedException>(() => session.Provider.ChangePassword(session.Credentials, "a", "b"));

            // Silent: the browser would sign in Bob.
            await Session.SignIn("bob@contoso.test", session);
            // Still Ann, not Bob, shows the second call reused the cached account and ignored its
            // login hint.
            Assert.Equal("ann@contoso.test", session.Credentials.LicensingUsername);
        }

        [Fact]
        public async Task KeepsAPhoneWithoutExtensionAndFallsBackToTheDefaultCountryCode()
        {
            var session = await Session.SignIn("bob@contoso.test");
            // The phone keeps no extension split off, and ExternalTel falls back to "+1".
            Assert.Equal(("2001", "+1", "bob@contoso.test"), (session.Profile.InternalTel, session.Profile.ExternalTel, session.Profile.UserId));
        }

        [Fact]
        public async Task UnloadWithResetErasesTheTokenCache()
        {
            var session = await Session.Start();
            await session.Device.Unload(true);
            Assert.False(session.Device.IsReady);
            await Session.SignIn("bob@contoso.test", session);
            // Getting Bob here shows that Unload(true) left no cached account to reuse.
            Assert.Equal("bob@contoso.test", session.Credentials.LicensingUsername);
        }
    }
}
