using System.Windows;
using System.Windows.Controls;
using RenviNor.WpfShellPlugin.Utility;
using RenviNor.OSGi;
using RenviNor.ConfigurationService;
using RenviNor.PermissionService.Services;
using FirstFloor.ModernUI.Presentation;
using System.Data.SqlClient;
using GalaSoft.MvvmLight.Messaging;
using DemoPlugin.ViewModels;
using RenviNor.DbConnectionFactoryService;
using DemoPlugin.Model;

namespace DemoPlugin
{
    /// <summary>
    /// CourseManagementUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class CourseManagementUserControl : UserControl
    {
        public CourseManagementUserControl()
        {
            // Must run before any use: TotalsTextBlock, TaskTextBlock and CoursesDataGrid stay
            // null until it does.
            InitializeComponent();
        }
    }
}
