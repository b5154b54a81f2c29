namespace Updater.Helpers
{
    public class ProxySettings
    {
        public string ProxyAddress { get; set; }
        public string ProxyPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
