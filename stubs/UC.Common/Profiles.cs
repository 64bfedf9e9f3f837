// Stand-in for the client SDK's sign-in model: the providers, credentials and profiles.
using System.Threading.Tasks;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Licensing;

namespace UC.Common.Core
{
    public record AccessToken(string Token, bool IsPermanent)
    {
        public static AccessToken Permanent(string token) => new(token, true);
    }

    public record UserProfile
    {
        public string UserId { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
        public string InternalTel { get; set; }
        public string ExternalTel { get; set; }
    }
}

namespace UC.Common.Licensing
{
    public class LoginCredentials
    {
        public string Username { get; set; }
        public string LicensingUsername { get; set; }
        public string Server { get; set; }
        public AccessToken AccessToken { get; set; }
    }
}

namespace UC.Common.IO
{
    public interface ICredentialsProvider
    {
        Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto);
    }

    public interface IProfileProvider
    {
        Task<UserProfile> GetUserProfile(LoginCredentials credentials);
        Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials creds);
        Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword);
    }
}
