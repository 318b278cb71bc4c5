using System.Reflection;
using System.Windows.Forms;
using DataStudioNetFx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStudioWin7.Tests
{
    public class MainFormTests
    {
        private static T Get<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        [Fact]
        public void StartsInTheEmptyState()
        {
            using (MainForm form = new MainForm())
            {
                Assert.False(Get<Button>(form, "exportButton").Enabled);
                Assert.Equal("请导入 CSV 或 XLSX 文件。", Get<Label>(form, "statusLabel").Text);
            }
        }
    }
}
