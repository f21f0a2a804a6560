/*
 * WPF window whose constructor only loads its XAML-defined layout.
 */
namespace MelneRia.Views {
    public partial class InstallerWindow : System.Windows.Window {
        public InstallerWindow() {
            // Must run first so named XAML elements exist before use.
            InitializeComponent();
        }
    }
}
