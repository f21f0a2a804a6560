/*
 * Code-behind that only loads this page's XAML layout through InitializeComponent.
 */
namespace MelneRia.Views {
    public partial class FinishRestartPage : System.Windows.Controls.Page {
        public FinishRestartPage() {
            InitializeComponent();
        }
    }
}
