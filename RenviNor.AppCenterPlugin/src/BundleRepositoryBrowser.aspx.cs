/*
 * Shows the bundles available in the repository in a paged grid and installs the checked ones in
 * the background. The install button collects the checked rows and refuses while an install is
 * marked in application state. Otherwise it starts a thread and registers a startup script that
 * polls for progress, which the thread reports through QueryProgressService's shared queue. First
 * load records the page-flow service's first page node in view state, and later requests show a
 * go-to-main-page button once that node has changed. While a restart is pending, the install
 * button is hidden and a reboot button is shown.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RenviNor.AppCenterPlugin
{
    using RenviNor.AppCenterPlugin.Model;
    using RenviNor.BundleManagementService;
    using RenviNor.BundleManagementService.BundleRepository;
    using RenviNor.OSGi;
    using RenviNor.PageFlowService;
    using System.Threading;

    public partial class BundleRepositoryBrowser : Page
    {
        /// <summary>
        /// Same relative paging as the management page: Page_Load copies the grid's index here and
        /// the Back and Next handlers step from it.
        /// </summary>
        private int _currentPageIndex = 1;
        private const string APP_CENTER_PAGE_NODE = "AppCenterPage";

        /// <summary>
        /// Name of the first page node as seen on the first load, kept in view state; empty before
        /// it is set.
        /// </summary>
        public string PreviousFirstPageNode
        {
            get
            {
                if (ViewState["PreviousFirstPageNode"] != null)
                {
                    return (String)ViewState["PreviousFirstPageNode"];
                }
                return string.Empty;
            }
            set
            {
                ViewState["PreviousFirstPageNode"] = value;
            }
        }

        /// <summary>
        /// Null when the page-flow service has no first page node.
        /// </summary>
        public string CurrentFirstPageNode
        {
            get
            {
                if (Activator.PageFlowService != null && Activator.PageFlowService.FirstPageNode != null)
                {
                    return Activator.PageFlowService.FirstPageNode.Name;
                }
                return null;
            }
        }

        /// <summary>
        /// The restart check runs on every request, before binding; a first load binds the grid,
        /// while a postback only refreshes the go-to-main-page button.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            if (BundleManagement.ApplicationRestartRequired)
            {
                ErrorMessageLabel.Text = "系统要求重启，必须重启后才能安装新应用";
                InstallImageButton.Visible = false;
                RebootImageButton.Visible = true;
            }
            if (!Page.IsPostBack)
            {
                PreviousFirstPageNode = CurrentFirstPageNode;
                this.BindBundleDatas();
            }
            else ShowOrHideGoToMainPageButton();
            _currentPageIndex = BundlesGridView.PageIndex;
        }

        /// <summary>
        /// Shown only when both names exist and differ: "Home" recorded at first load and "Portal"
        /// now shows it, while equal names or a missing name hide it.
        /// </summary>
        private void ShowOrHideGoToMainPageButton()
        {
            GoToMainPage.Visible = PreviousFirstPageNode != null
                && CurrentFirstPageNode != null
                && !PreviousFirstPageNode.Equals(CurrentFirstPageNode);
        }

        private void BindBundleDatas()
        {
            IBundleManagementService bundleManagementService = Activator.BundleManagementService;
            if (bundleManagementService == null)
            {
                throw new ServiceNotAvailableException(typeof(IBundleManagementService).FullName, Activator.Bundle);
            }

            // The count label shows every repository bundle, not only those on the current page.
            List<BundleDetails> bundles = bundleManagementService.GetRepositoryBundles();
            BundlesGridView.DataSource = bundles;
            Label_applicationCount.Text = bundles.Count.ToString();
            BundlesGridView.DataBind();

            ShowOrHideGoToMainPageButton();
        }

        protected void BundlesGridView_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {
            this.SetCurrentPageIndex(e.NewPageIndex);
        }

        private void SetCurrentPageIndex(int newPageIndex)
        {
            BundlesGridView.PageIndex = (newPageIndex < 0 ? 0 : newPageIndex);
            BundlesGridView.EditIndex = -1;
            this.BindBundleDatas();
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

        protected void DropDownList_PageSize_SelectedIndexChanged(object sender, EventArgs e)
        {
            DropDownList pageSizeDropDownList = sender as DropDownList;
            BundlesGridView.PageSize = Convert.ToInt32(pageSizeDropDownList.SelectedValue);
            BindBundleDatas();
        }

        protected void LinkButton_Last_Click(object sender, EventArgs e)
        {
            _currentPageIndex = BundlesGridView.PageCount - 1;
            this.SetCurrentPageIndex(_currentPageIndex);
        }

        /// <summary>
        /// Reads the values of the checked rows back from their labels; GridView.Rows holds only
        /// the rows of the current page, so checks on other pages are not collected.
        /// </summary>
        private List<RequestBundle> GetRequestBundles()
        {
            List<RequestBundle> requestBundles = new List<RequestBundle>();
            foreach (GridViewRow row in BundlesGridView.Rows)
            {
                CheckBox checkbox = row.FindControl("SelectedCheckBox") as CheckBox;
                if (checkbox.Checked)
                {
                    Label bundleIDLabel = row.FindControl("BundleIDLabel") as Label;
                    Label symbolicNameLabel = row.FindControl("SymbolicNameLabel") as Label;
                    Label versionLabel = row.FindControl("VersionLabel") as Label;
                    Label nameLabel = row.FindControl("NameLabel") as Label;
                    Label hasNewVersionLabel = row.FindControl("HasNewVersionLabel") as Label;
                    // Upgrade is set when the label's text is "true" in any letter case.
                    requestBundles.Add(new RequestBundle()
                    {
                        InputBundleID = bundleIDLabel.Text,
                        SymbolicName = symbolicNameLabel.Text,
                        Version = versionLabel.Text,
                        Name = nameLabel.Text,
                        Upgrade = hasNewVersionLabel.Text.ToLower().Equals("true"),
                    });
                }
            }
            return requestBundles;
        }

        /// <summary>
        /// Clears the previous message first. If an install is already marked in progress, the
        /// client gets a message instead of a second task; otherwise the task starts and the client
        /// begins polling. With no rows checked, only an error text is shown.
        /// </summary>
        protected void InstallImageButton_Click(object sender, ImageClickEventArgs e)
        {
            ErrorMessageLabel.Text = "";
            List<RequestBundle> requestBundles = this.GetRequestBundles();
            if (requestBundles.Count > 0)
            {
                if (BundleInstallationLock.IsBundleInstallationInProgress(this.Application))
                {
                    string message = "系统正在安装应用，请稍等再尝试！";
                    // Registered under a fixed key, so it is emitted once per response; the script
                    // calls the client function installationInProgress with the message.
                    this.ClientScript.RegisterStartupScript(this.ClientScript.GetType(), "ShowMessage",
                    string.Format(@"<script>
                                $(function() {{
                                    installationInProgress('{0}');
                                }});
                            </script>", message));
                    return;
                }

                RunInstallationTask(this.Application, requestBundles);
                this.ClientScript.RegisterStartupScript(this.ClientScript.GetType(), "QueryProgress",
                @"<script>
                        $(function() {
                            queryProgress();
                        });
                    </script>");
            }
            else
            {
                ErrorMessageLabel.Text = "请先选择要下载安装的应用";
            }
        }

        /// <summary>
        /// Packs the application state and the requests into one object, because a
        /// ParameterizedThreadStart passes a single argument. The thread outlives the request, so
        /// it takes the application state directly rather than from the request context.
        /// </summary>
        private void RunInstallationTask(HttpApplicationState application, List<RequestBundle> requestBundles)
        {
            InstallationTaskParameter parameter = new InstallationTaskParameter
            {
                Application = application,
                RequestBundles = requestBundles,
            };
            Thread installationTask = new Thread(new ParameterizedThreadStart(RunInstallationTaskThreadStart));
            installationTask.Start(parameter);
        }

        /// <summary>
        /// 任务线程方法
        /// </summary>
        /// <param name="state"></param>
        private void RunInstallationTaskThreadStart(object state)
        {
            InstallationTaskParameter parameter = state as InstallationTaskParameter;
            HttpApplicationState application = parameter.Application;
            List<RequestBundle> requestBundles = parameter.RequestBundles;
            // Any failure, including an unavailable service, becomes one final progress item
            // marked failed at 100 percent and carrying the exception text.
            try
            {
                IBundleManagementService bundleManagementService = Activator.BundleManagementService;
                if (bundleManagementService == null)
                {
                    throw new ServiceNotAvailableException(
                        typeof(IBundleManagementService).FullName,
                        Activator.Bundle);
                }

                // Checks the installation mark again on this thread. It then holds a
                // BundleInstallationLock for the whole install, so other requests see an install
                // in progress. Disposing the lock at the end of the using block clears the mark
                // only if this lock set it.
                if (!BundleInstallationLock.IsBundleInstallationInProgress(application))
                {
                    using (BundleInstallationLock installingLock = new BundleInstallationLock(application))
                    {
                         // Progress flows through WebAppCenterInstallationProgressReport into the
                         // shared queue that the client polls.
                         bundleManagementService.InstallBundles(requestBundles, new WebAppCenterInstallationProgressReport());
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception on this thread would end the whole process: it ends the installation
                // and its progress instead.
                QueryProgressService.UpdateProgressItem(new ProgressReportItem { Title = string.Empty, Message = ex.Message, Failed = true, Percentage = 100 });
            }
        }

        /// <summary>
        /// Rebinds the grid from the repository without changing the page.
        /// </summary>
        protected void ReBindDataButton_Click(object sender, EventArgs e)
        {
            this.BindBundleDatas();
        }

        protected void GoToMainPage_Click(object sender, ImageClickEventArgs e)
        {
            // Looks the service up through BundleRuntime.Instance rather than Activator, and does
            // nothing when there is no service or no first page node.
            IPageFlowService pageFlowService = BundleRuntime.Instance.GetFirstOrDefaultService<IPageFlowService>();
            if (pageFlowService != null && pageFlowService.FirstPageNode != null)
            {
                // The node's Value is used as the redirect URL.
                Response.Redirect(pageFlowService.FirstPageNode.Value);
            }
        }

        protected void RebootImageButton_Click(object sender, ImageClickEventArgs e)
        {
            BundleManagement.Reboot();
        }

        /// <summary>
        /// Adapter that hands the management service's progress calls to QueryProgressService's
        /// static queue, where the polling web method picks them up.
        /// </summary>
        private class WebAppCenterInstallationProgressReport : IInstallationProgressReport
        {
            public void ClearProgressReport()
            {
                QueryProgressService.ClearProgressItems();
            }

            public void AppendProgressItem(ProgressReportItem item)
            {
                QueryProgressService.UpdateProgressItem(item);
            }
        }
    }

    /// <summary>
    /// Carries the thread argument; both fields are set before the thread starts.
    /// </summary>
    internal class InstallationTaskParameter
    {
        public HttpApplicationState Application;
        public List<RequestBundle> RequestBundles;
    }
}
