// Stand-in for the core library: the user's settings file and the server address.
using System.Configuration;
using System.IO;
using FutureCap.Helpers;
using Newtonsoft.Json;

namespace FutureCap.AppSettings
{
    public class Settings
    {
        public string UserData { get; set; }

        public static Settings GetSettings(string fileName, bool createDefault)
        {
            var path = Path.Combine(Globals.AppDir, fileName);
            if (!File.Exists(path))
                return createDefault ? new Settings() : null;
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path));
        }

        public static string GetServerPath()
        {
            return ConfigurationManager.AppSettings["ServerPath"];
        }
    }
}
