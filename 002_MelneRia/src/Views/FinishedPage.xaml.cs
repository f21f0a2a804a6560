/*
 * Code-behind whose only job is loading the page's XAML via InitializeComponent.
 */
namespace MelneRia.Views {
    public partial class FinishedPage : System.Windows.Controls.Page {
        public FinishedPage() {
            InitializeComponent();
        }
    }
}
