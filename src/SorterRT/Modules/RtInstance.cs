/*
 * Supplies the fixed settings that the RT application framework reads through IRtInstance: system
 * and database names, tray icon behaviour, the policy for unknown exceptions, and the loader. The
 * name constants are public, so other code can use the same values, and the interface members
 * return them. The constructor loads the tray icon and creates the ToolLoader once, and TrayIcon
 * and Loader then hand out those same objects.
 */
namespace SorterRT.Modules
{
    using System;
    using System.Security.Cryptography;
    using System.Windows.Media.Imaging;
    using MECF.Framework.RT.Core.Applications;
    using VirgoRT.Instances;

    /// <summary>
    /// VirgoRT 实例类
    /// </summary>
    internal class RtInstance : IRtInstance
    {
        public const string SystemName = "Virgo";
        public const string DatabaseName = "virgodb";

        public const ushort ANALOG_TRANS_RANGE = 8000;

        public const string DeviceModelFileName = "DeviceModelVirgo.xml";

        /// <summary>
        /// 系统名称，如SC1, SC2, ISC
        /// </summary>
        string IRtInstance.SystemName => SystemName;

        /// <summary>
        /// 数据库，如SC1DB, SC2DB
        /// </summary>
        string IRtInstance.DatabaseName => DatabaseName;

        /// <summary>
        /// 是否启用任务栏图标
        /// </summary>
        public bool EnableNotifyIcon => true;

        /// <summary>
        /// 未知异常后立即退出程序
        /// </summary>
        public bool KeepRunningAfterUnknownException => false;

        /// <summary>
        /// 自定义的任务栏图标
        /// </summary>
        public System.Windows.Media.ImageSource TrayIcon => _trayIcon;

        /// <summary>
        /// 默认情况下显示后台管理界面
        /// </summary>
        public bool DefaultShowBackendWindow => false;

        private System.Windows.Media.ImageSource _trayIcon;

        /// <summary>
        /// 加载器
        /// </summary>
        public MECF.Framework.RT.Core.Applications.IRtLoader Loader => _loader;

        /// <summary>
        /// 加载器
        /// </summary>
        private IRtLoader _loader;

        public RtInstance()
        {
            // The pack URI points at the icon resource inside the VirgoRT assembly, not at a file
            // on disk.
            _trayIcon = new BitmapImage(new Uri("pack://application:,,,/VirgoRT;component/Resources/default_rt.ico"));
            _loader = new ToolLoader();
        }
    }
}
