using System.IO;
using Newtonsoft.Json;

namespace Updater.Helpers
{
    public static class ProxyTransfer
    {
        // Reads the proxy file that the host application leaves beside the updater and deletes it,
        // so its credentials do not stay on disk.
        public static bool TryLoadAndDelete(string path, out ProxySettings settings)
        {
            settings = null;
            if (!File.Exists(path))
                return false;
            try
            {
                settings = JsonConvert.DeserializeObject<ProxySettings>(File.ReadAllText(path));
            }
            catch
            {
            }
            finally
            {
                try { File.Delete(path); } catch { }
            }
            return settings != null;
        }
    }
}
