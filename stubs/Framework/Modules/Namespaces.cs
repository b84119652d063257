// Stand-in for the missing framework: namespaces that the scheduler, module and chamber files import
// but take no type from. Each holds one internal marker type only so that it exists.

namespace MECF.Framework.Common.CommonData.Ports { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.Communication.Sprit300mm { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.Controls { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.DataCore { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.Metrics { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.OperationCenter { internal static class NamespaceMarker { } }
namespace MECF.Framework.Common.ToolLayout { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.EquipmentData { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.EquipmentDevices.PMs { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.FaCell { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.DataCellNew { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.DataCellNew2 { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.EquipmentLibrary.LLModule { internal static class NamespaceMarker { } }
namespace MECF.Framework.RT.ModuleLibrary.Commons { internal static class NamespaceMarker { } }
namespace SEN.Common { internal static class NamespaceMarker { } }
namespace Torrozo.Core.Common.TransferRobotCommand { internal static class NamespaceMarker { } }
namespace Torrozo.Core.RT.Recipe { internal static class NamespaceMarker { } }
namespace Torrozo.Core.RT.Utility { internal static class NamespaceMarker { } }
namespace Torrozo.Core.Utilities { internal static class NamespaceMarker { } }
