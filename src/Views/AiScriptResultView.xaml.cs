/*
 * Loads the result view's XAML layout; the code-behind adds no behavior of its own.
 */
using System.Windows.Controls;

namespace CyteVel.Views
{
    /// <summary>
    /// AI 剧本生成结果视图
    /// </summary>
    public partial class AiScriptResultView : UserControl
    {
        /// <summary>
        /// 初始化 AI 剧本生成结果视图
        /// </summary>
        public AiScriptResultView()
        {
            InitializeComponent();
        }
    }
}
