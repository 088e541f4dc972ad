/*
 * Code-behind for a second WPF user control, again limited to a constructor that builds its
 * XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNor.OSGi;
using RenviNor.ConfigurationService;
using System.Data.SqlClient;
using GalaSoft.MvvmLight.Messaging;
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
            // Loads and connects the XAML markup; the constructor does nothing else.
            InitializeComponent();
        }
    }
}
