/*
 * Code-behind for a WPF user control; its constructor only loads the layout defined in the
 * matching XAML.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNor.OSGi;
using RenviNor.ConfigurationService;
using GalaSoft.MvvmLight.Messaging;
using System.Reflection.Emit;
using System.Data.SqlClient;
using RenviNor.DbConnectionFactoryService;
using DemoPlugin.Model;
namespace DemoPlugin
{
    /// <summary>
    /// AddOrEditCourseUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class AddOrEditCourseUserControl : UserControl
    {
        public AddOrEditCourseUserControl()
        {
            // Named XAML elements stay null until this call runs, so any code that uses them must
            // come after it.
            InitializeComponent();
        }
    }
}
