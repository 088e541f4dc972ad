/*
 * Lists the locally installed bundles in a paged grid and lets the user start, stop or uninstall
 * them. Each bind rebuilds a DataTable from the management service, with state labels and per-row
 * flags for the actions the service allows, and keeps the row count in view state for the count
 * label. Row commands look the bundle up again by ID, run the action, report through the error
 * label or a script alert, then rebind. An uninstall sets an application-wide flag that shows a
 * reboot button here and is read by the repository browser; Reboot clears the flag and asks the
 * host to restart the application domain.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using RenviNor.BundleManagementService;
using RenviNor.OSGi;
using RenviNor.OSGi.WebExtension;

namespace RenviNor.AppCenterPlugin
{
    public partial class BundleManagement : Page
    {
        #region Private Fields

        /// <summary>
        /// Message shown by ShowErrorMessage; reset on first load and set from the query string or
        /// by a failed command.
        /// </summary>
        private string _errorMsg = string.Empty;

        /// <summary>
        /// Page index the First/Back/Next/Last handlers start from; Page_Load overwrites it with
        /// the grid's current index on every request, so Back and Next move one page from there.
        /// </summary>
        private int _currentPageIndex = 1;

        /// <summary>
        /// Application-state key whose presence alone means a restart is pending; the stored value
        /// is never read.
        /// </summary>
        private const string APPLICATION_RESTART_LOCK = "ApplicationRebootRequired";

        private const string COMMAND_UNINSTALL = "uninstall";
        private const string COMMAND_START = "start";
        private const string COMMAND_STOP = "stop";

        /// <summary>
        /// Display label for each bundle state; GetAllBundles indexes it directly, so a state
        /// without an entry would throw KeyNotFoundException there.
        /// </summary>
        private static Dictionary<BundleState, string> StateDict;

        #endregion

        static BundleManagement()
        {
            StateDict = new Dictionary<BundleState, string>();
            StateDict.Add(BundleState.Active, "启动");
            StateDict.Add(BundleState.Installed, "安装");
            StateDict.Add(BundleState.Resolved, "停止");
            StateDict.Add(BundleState.Uninstalled, "卸载");
            StateDict.Add(BundleState.Starting, "正在启动");
            StateDict.Add(BundleState.Stopping, "正在停止");
        }

        /// <summary>
        /// Static so the repository browser can ask it; it reads application state through the
        /// current request, so it needs a live HttpContext.
        /// </summary>
        public static bool ApplicationRestartRequired
        {
            get { return HttpContext.Current.Application[APPLICATION_RESTART_LOCK] != null; }
        }

        /// <summary>
        /// A bundle is startable only from Installed or Resolved, and only when the service also
        /// allows it; because &amp;&amp; short-circuits, the service is asked only when the state
        /// test passes.
        /// </summary>
        public static bool CanBeStarted(IBundle bundle)
        {
            return (bundle.State == BundleState.Installed || bundle.State == BundleState.Resolved)
                && Activator.BundleManagementService.IsBundleAllowedToStart(bundle.BundleID);
        }

        public static bool CanBeStopped(IBundle bundle)
        {
            return bundle.State == BundleState.Active
                && Activator.BundleManagementService.IsBundleAllowedToStop(bundle.BundleID);
        }

        public static bool CanBeStartedOrStopped(IBundle bundle)
        {
            return CanBeStarted(bundle) || CanBeStopped(bundle);
        }

        /// <summary>
        /// Any state other than Uninstalled qualifies, subject to the service's permission.
        /// </summary>
        public static bool CanBeUninstalled(IBundle bundle)
        {
            return bundle.State != BundleState.Uninstalled && Activator.BundleManagementService.IsBundleAllowedToUninstall(bundle.BundleID);
        }

        /// <summary>
        /// On first load this binds the grid and shows any Message query value. On every load it
        /// records the grid's page and shows the reboot button while the restart key exists.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                GridView_applicationInfo.Attributes.Add("bordercolor", "#288ed0");
                _errorMsg = string.Empty;
                BindDataCache();
                if (!string.IsNullOrEmpty(Request["Message"]))
                {
                    _errorMsg = Request["Message"];
                    this.ShowErrorMessage();
                }
            }
            _currentPageIndex = GridView_applicationInfo.PageIndex;
            RebootImageButton.Visible = Application[APPLICATION_RESTART_LOCK] != null;
        }

        /// <summary>
        /// Builds a fresh table on each call from GetLocalBundles; the three bool columns are
        /// computed per bundle so each row carries its allowed actions alongside the bundle data.
        /// </summary>
        private DataTable GetAllBundles()
        {
            DataTable allBundles = new DataTable();
            allBundles.Columns.Add("BundleID", typeof(int));
            allBundles.Columns.Add("Title", typeof(string));
            allBundles.Columns.Add("SymbolicName", typeof(string));
            allBundles.Columns.Add("Version", typeof(string));
            allBundles.Columns.Add("State", typeof(string));
            allBundles.Columns.Add("CanBeStarted", typeof(bool));
            allBundles.Columns.Add("CanBeStopped", typeof(bool));
            allBundles.Columns.Add("CanBeUninstalled", typeof(bool));
            IBundleManagementService bundleManagementService = Activator.BundleManagementService;
            if (bundleManagementService == null)
            {
                throw new ServiceNotAvailableException(typeof(IBundleManagementService).FullName, Activator.Bundle);
            }

            foreach (IBundle bundle in bundleManagementService.GetLocalBundles())
            {
                DataRow bundleDataRow = allBundles.NewRow();
                bundleDataRow["BundleID"] = bundle.BundleID;
                bundleDataRow["Title"] = bundle.Name;
                bundleDataRow["SymbolicName"] = bundle.SymbolicName;
                bundleDataRow["Version"] = bundle.Version.ToString();
                // Turns the state into its display label through StateDict.
                bundleDataRow["State"] = StateDict[bundle.State];
                bundleDataRow["CanBeStarted"] = CanBeStarted(bundle);
                bundleDataRow["CanBeStopped"] = CanBeStopped(bundle);
                bundleDataRow["CanBeUninstalled"] = CanBeUninstalled(bundle);
                allBundles.Rows.Add(bundleDataRow);
            }
            // Binding a DataTable binds its DefaultView, so bundles that can be uninstalled are
            // listed first.
            allBundles.DefaultView.Sort = "CanBeUninstalled desc";
            // Stored in view state so RowDataBound can fill the count label.
            BundleCount = allBundles.Rows.Count;
            return allBundles;
        }

        /// <summary>
        /// Every handler that changes paging, editing or bundle state ends here, so the grid always
        /// shows freshly fetched data.
        /// </summary>
        private void BindDataCache()
        {
            GridView_applicationInfo.DataSource = GetAllBundles();
            GridView_applicationInfo.DataBind();
            AddDefaultPageSizeIntoDropDownList();
        }

        /// <summary>
        /// Fills the page-size list in the bottom pager with steps 5, 10, 20, 35, and so on, each
        /// gap 5 larger than the last, up to a bound a little above the bundle count. Example: 23
        /// bundles give 23/5.0 = 4.6, rounded to 5, so the bound is (5+1)*5 = 30 and the items are
        /// 5, 10 and 20, since 35 exceeds 30. It then selects the current PageSize.
        /// </summary>
        private void AddDefaultPageSizeIntoDropDownList()
        {
            DropDownList pageDropDownList = GridView_applicationInfo.BottomPagerRow.FindControl("DropDownList_PageSize") as DropDownList;
            // Convert.ToInt32 rounds to nearest (halves to even) rather than down, so 12 bundles
            // give 2.4 → 2 and a bound of 15.
            int pageCount = (Convert.ToInt32(BundleCount / 5.0) + 1) * 5;
            int nextValue = 0, value = 5;
            while (value <= pageCount)
            {
                pageDropDownList.Items.Add(new ListItem(value.ToString(), value.ToString()));
                nextValue++;
                value += nextValue * 5;
            }
            pageDropDownList.SelectedValue = GridView_applicationInfo.PageSize.ToString();
        }

        /// <summary>
        /// Changing the page size rebinds, which rebuilds the pager row and refills its list.
        /// </summary>
        protected void DropDownList_PageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList pageSizeDropDownList = sender as DropDownList;
            GridView_applicationInfo.PageSize = Convert.ToInt32(pageSizeDropDownList.SelectedValue);
            this.BindDataCache();
        }

        protected void GridView_applicationInfo_OnRowCancelingEdit(object sender, GridViewCancelEditEventArgs e)
        {
            GridView_applicationInfo.EditIndex = -1;
            this.BindDataCache();
        }

        /// <summary>
        /// Puts the clicked row into edit mode rather than saving anything.
        /// </summary>
        protected void GridView_applicationInfo_RowUpdating(object sender, GridViewUpdateEventArgs e)
        {
            GridView_applicationInfo.EditIndex = e.RowIndex;
            this.BindDataCache();
        }

        /// <summary>
        /// Runs once per row, so the count label and error message are refreshed many times during
        /// a bind; GetAllBundles has already set BundleCount before binding starts.
        /// </summary>
        protected void GridView_applicationInfo_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            Label_applicationCount.Text = BundleCount.ToString();
            this.ShowErrorMessage();
        }

        /// <summary>
        /// The text is encoded because the label renders it as HTML and it can come from the query
        /// string; the icon and label are hidden whenever the message is empty.
        /// </summary>
        private void ShowErrorMessage()
        {
            bool errorMsgExist = !string.IsNullOrEmpty(_errorMsg);
            if (errorMsgExist)
            {
                Label_errorMessage.Text = HttpUtility.HtmlEncode(_errorMsg);
            }
            Image_errorMessage.Visible = errorMsgExist;
            Label_errorMessage.Visible = errorMsgExist;
        }

        protected void GridView_applicationInfo_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            this.SetCurrentPageIndex(e.NewPageIndex);
        }

        /// <summary>
        /// Clamps a negative index to 0 and leaves edit mode before rebinding.
        /// </summary>
        private void SetCurrentPageIndex(int newPageIndex)
        {
            GridView_applicationInfo.PageIndex = (newPageIndex < 0 ? 0 : newPageIndex);
            GridView_applicationInfo.EditIndex = -1;
            this.BindDataCache();
        }

        protected void LinkButton_First_Click(object sender, EventArgs e)
        {
            _currentPageIndex = 0;
            this.SetCurrentPageIndex(_currentPageIndex);
        }

        protected void LinkButton_Back_Click(object sender, EventArgs e)
        {
            _currentPageIndex--;
            this.SetCurrentPageIndex(_currentPageIndex);
        }

        protected void LinkButton_Next_Click(object sender, EventArgs e)
        {
            _currentPageIndex++;
            this.SetCurrentPageIndex(_currentPageIndex);
        }

        /// <summary>
        /// PageCount comes from the last bind, so this jumps to the final page of that data.
        /// </summary>
        protected void LinkButton_Last_Click(object sender, EventArgs e)
        {
            _currentPageIndex = GridView_applicationInfo.PageCount - 1;
            this.SetCurrentPageIndex(_currentPageIndex);
        }

        /// <summary>
        /// When rows exist, this forces the last child of the grid's inner table visible. With a
        /// bottom pager that child is the pager row, which the grid otherwise hides when all rows
        /// fit on one page.
        /// </summary>
        protected void GridView_applicationInfo_DataBound(object sender, EventArgs e)
        {
            if (GridView_applicationInfo.Rows.Count != 0)
            {
                Control control = GridView_applicationInfo.Controls[0];
                int lastControlIndex = control.Controls.Count;
                control.Controls[lastControlIndex - 1].Visible = true;
            }
        }

        /// <summary>
        /// Handles only the three bundle commands. The bundle ID is the first data key of the row
        /// holding the clicked image button. The bundle is fetched again, so one removed since the
        /// page rendered gets an error message instead of an action.
        /// </summary>
        protected void GridView_applicationInfo_RowCommanded(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName == COMMAND_UNINSTALL || e.CommandName == COMMAND_START || e.CommandName == COMMAND_STOP)
            {
                ImageButton imageButton = e.CommandSource as ImageButton;
                GridViewRow row = imageButton.NamingContainer as GridViewRow;
                IOrderedDictionary dataKeys = GridView_applicationInfo.DataKeys[row.RowIndex].Values;
                long bundleID = long.Parse(dataKeys[0].ToString());
                IBundleManagementService bundleManagementService = Activator.BundleManagementService;
                if (bundleManagementService == null)
                {
                    throw new ServiceNotAvailableException(typeof(IBundleManagementService).FullName, Activator.Bundle);
                }
                IBundle bundle = bundleManagementService.GetLocalBundle(bundleID);
                if (bundle == null)
                {
                    _errorMsg = "应用已经被卸载，无法操作";
                    this.ShowErrorMessage();
                    return;
                }

                switch (e.CommandName)
                {
                    case COMMAND_START:
                        try
                        {
                            // Starts the bundle transiently; success is judged by the state read
                            // back afterward, not only by the absence of an exception.
                            bundle.Start(BundleStartOptions.Transient);
                            if (bundle.State == BundleState.Active)
                                MessageHelper.ShowMessage("启动应用成功，请按 F5 刷新浏览器或退出系统后重新登录!");
                            else
                            {
                                _errorMsg = "启动应用失败";
                                this.ShowErrorMessage();
                            }
                        }
                        catch (BundleException bundleException)
                        {
                            _errorMsg = string.Format("启动应用失败，因为'{0}'", bundleException.Message);
                            this.ShowErrorMessage();
                        }
                        break;
                    case COMMAND_STOP:
                        try
                        {
                            // Success here means any state other than Active afterward.
                            bundle.Stop(BundleStopOptions.Transient);
                            if (bundle.State != BundleState.Active)
                                MessageHelper.ShowMessage("停止应用成功，请按 F5 刷新浏览器或退出系统后重新登录!");
                            else
                            {
                                _errorMsg = "停止应用失败";
                                this.ShowErrorMessage();
                            }
                        }
                        catch (BundleException bundleException)
                        {
                            _errorMsg = string.Format("停止应用失败，因为'{0}'", bundleException.Message);
                            this.ShowErrorMessage();
                        }
                        break;
                    case COMMAND_UNINSTALL:
                        try
                        {
                            bundle.Uninstall();
                        }
                        catch
                        {
                            //一个应用插件被卸载后，其下的Bundle页面的事件还是会执行的，这时会找不到Bundle，抛异常
                        }
                        // Set even when Uninstall threw, so the reboot button and the install
                        // block appear after any uninstall attempt.
                        Application[APPLICATION_RESTART_LOCK] = 1;
                        RebootImageButton.Visible = true;
                        break;
                    default:
                        return;
                }
                // Rebinds so states and allowed actions reflect the change; the early returns
                // above skip it.
                BindDataCache();
            }
        }

        /// <summary>
        /// Backed by view state so it survives postbacks; 0 before the first bind.
        /// </summary>
        public int BundleCount
        {
            get
            {
                if (ViewState["BundleCount"] != null)
                {
                    return (int)ViewState["BundleCount"];
                }
                return 0;
            }

            set
            {
                ViewState["BundleCount"] = value;
            }
        }

        protected void RebootImageButton_Click(object sender, ImageClickEventArgs e)
        {
            Reboot();
        }

        /// <summary>
        /// Clears the restart key before restarting, then hands WriteMessageOnly to the host so it
        /// writes the reply page; the current ApplicationInstance must implement
        /// IBundleRuntimeHttpHost.
        /// </summary>
        public static void Reboot()
        {
            HttpContext.Current.Application.Remove(APPLICATION_RESTART_LOCK);
            var httpHost = HttpContext.Current.ApplicationInstance as IBundleRuntimeHttpHost;
            httpHost.RestartAppDomain(WriteMessageOnly);
        }

        /// <summary>
        /// Writes a complete centered HTML page telling the user to close the browser and visit
        /// again.
        /// </summary>
        private static void WriteMessageOnly(StreamWriter sw)
        {
            sw.Write("<HTML><HEAD> <meta http-equiv=\"content-type\" content=\"text/html;charset=utf-8\"> "
                + "<TITLE>关闭浏览器</TITLE> </HEAD>");
            sw.Write("<style>body{TEXT-ALIGN:center;} "
                + ".center{MARGIN-RIGHT:auto;MARGIN-LEFT:auto;margin-top:200px;height:200px;width:400px;vertical-align:middle;line-height:40px;}</style>");
            sw.Write(string.Format("<BODY><div class=\"center\">"
            + "<p>操作已成功，请关闭浏览器重新访问。</p><p></p></div></BODY></HTML>", ""));
        }
    }
}
