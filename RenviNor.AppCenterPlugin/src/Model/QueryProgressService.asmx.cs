/*
 * Passes installation progress from the background thread to the browser. Producers add items,
 * under a lock on the queue, to a static queue shared by every request and the install thread. The
 * script-callable QueryProgressItem drains everything queued so far and returns it as a JSON array
 * string. Each item is returned by exactly one call, and an empty queue yields an empty array.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using RenviNor.BundleManagementService;

namespace RenviNor.AppCenterPlugin.Model
{
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class QueryProgressService : System.Web.Services.WebService
    {
        /// <summary>
        /// Application-state key that BundleInstallationLock uses to mark a running install.
        /// </summary>
        public const string INSTALLATION_LOCK_NAME = "BundleInstalling";

        private static Queue<ProgressReportItem> _progressItems = new Queue<ProgressReportItem>();

        public static void ClearProgressItems()
        {
            lock (_progressItems)
            {
                _progressItems.Clear();
            }
        }

        public static void UpdateProgressItem(ProgressReportItem item)
        {
            lock (_progressItems)
            {
                _progressItems.Enqueue(item);
            }
        }

        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string QueryProgressItem()
        {
            Queue<ProgressReportItem> temp = new Queue<ProgressReportItem>();
            lock (_progressItems)
            {
                while (_progressItems.Count > 0)
                {
                    temp.Enqueue(_progressItems.Dequeue());
                }
            }

            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
            return jsonSerializer.Serialize(temp.ToArray());
        }
    }
}
