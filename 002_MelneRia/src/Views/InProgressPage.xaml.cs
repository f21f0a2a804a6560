/*
 * Code-behind that does nothing beyond loading this page's XAML-defined content.
 */
namespace MelneRia.Views {
    public partial class InProgressPage : System.Windows.Controls.Page {
        public InProgressPage() {
            InitializeComponent();
        }
    }
}
