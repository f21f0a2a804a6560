/*
 * Code-behind that only builds the page from its XAML through InitializeComponent.
 */
namespace MelneRia.Views {
    public partial class WelcomePage : System.Windows.Controls.Page {
        public WelcomePage() {
            InitializeComponent();
        }
    }
}
