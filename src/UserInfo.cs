/*
 * Carries account, credentials, session and device identity for one user; startup fills DeviceID
 * and DeviceInfo.
 */
namespace drarotix.app
{
    public class UserInfo
    {
        public UserInfo()
        {
            // Defaults to "Windows"; the setter can overwrite it.
            DeviceType = "Windows";
        }
        public string Account { set; get; }
        public string UserName { set; get; }
        public string Password { set; get; }
        public string Session { set; get; }
        public string DeviceID { set; get; }
        public string DeviceType { set; get; }
        public string CallbackData { set; get; }

        public DeviceInfo DeviceInfo { set; get; }
    }
}
