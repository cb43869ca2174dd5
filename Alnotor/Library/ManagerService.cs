using System.Net;
using System.Text;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// Client of a remote manager server: GET &lt;address&gt;/AppInstances/&lt;id&gt; returns the
    /// base's AppInstanceInfo XML.
    /// </summary>
    public class ManagerService
    {
        private string address;

        public static ManagerService CreateManagerService(string address)
        {
            return new ManagerService { address = address };
        }

        public string GetServerAppInstanceById(string id)
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                return client.DownloadString(address.TrimEnd('/') + "/AppInstances/" + System.Uri.EscapeDataString(id));
            }
        }
    }
}
