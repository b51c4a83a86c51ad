using System.Windows.Controls.Primitives;

namespace Telvador
{
    /// <summary>
    /// 显示在远程桌面控件（WindowsFormsHost）之上的弹出菜单
    /// </summary>
    public class AirspacePopup : Popup
    {
    }
}
