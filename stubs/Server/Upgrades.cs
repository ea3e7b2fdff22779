// Stand-in for the upgrade feed the upgrade service reads (AutoUpgradesURL) and the installer zips it downloads.
using System.IO;
using System.Text;

namespace StubServer
{
    /// <summary>
    /// GET /upgrades/feed serves &lt;data&gt;/upgrades/feed.json as written, "{server}" replaced by this server's address;
    /// GET /upgrades/files/NAME serves &lt;data&gt;/upgrades/NAME. PUT /admin/upgrades/feed and PUT /admin/upgrades/files/NAME
    /// store the request body there, for tests that do not know the data folder.
    /// </summary>
    public static class Upgrades
    {
        static string Folder => Path.Combine(Program.DataFolder, "upgrades");

        public static void Handle(Call c, string path)
        {
            bool admin = path.StartsWith("/admin/");
            var rest = path.Substring(admin ? "/admin/upgrades/".Length : "/upgrades/".Length);
            string file = rest == "feed" ? "feed.json" : rest.StartsWith("files/") ? rest.Substring(6) : null;
            if (string.IsNullOrEmpty(file) || file.Contains("/") || file.Contains("\\") || file.StartsWith("."))
            {
                c.Send(404, Cloud.Error(404, "not_found", "Not Found"));
                return;
            }
            var full = Path.Combine(Folder, file);
            if (admin && c.Method == "PUT")
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(full, c.Body);
                c.Text(200, "stored " + file);
            }
            else if (!admin && c.Method == "GET" && File.Exists(full))
            {
                if (file == "feed.json")
                    c.Send(200, Encoding.UTF8.GetBytes(File.ReadAllText(full).Replace("{server}", Program.BaseUrl)), "application/json");
                else
                    c.Send(200, File.ReadAllBytes(full), "application/zip");
            }
            else c.Send(404, Cloud.Error(404, "not_found", "Not Found"));
        }
    }
}
