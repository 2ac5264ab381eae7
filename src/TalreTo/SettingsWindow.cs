/*
 * A modal resolution picker whose radio buttons in Chips carry their setting value as a string
 * Tag. It opens with the button matching the current value checked, and OK puts the checked
 * button's Tag into Result for the owner to save. Cancel leaves Result at the value passed in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalreTo
{
    /// <summary>The launcher's settings page — one choice today, the game
    /// resolution.</summary>
    public partial class SettingsWindow : Window
    {
        public string Result { get; private set; }

        public SettingsWindow(string current)
        {
            InitializeComponent();
            Result = current;
            Head.Text = L.T("PENGATURAN", "SETTINGS");
            ResLabel.Text = L.T("Resolusi game", "Game resolution");
            FullChip.Content = L.T("Layar penuh", "Fullscreen");
            CancelBtn.Content = L.T("BATAL", "CANCEL");
            Title = L.T("Pengaturan", "Settings");
            Check(Chips, current, 1);   // default to 1280x720, the Play default
        }

        /// <summary>
        /// Checks every button whose Tag equals the value. When none matches, for example a
        /// hand-edited window.txt holding an unknown size, the child at the fallback index is
        /// checked instead.
        /// </summary>
        private static void Check(Panel group, string value, int fallback)
        {
            bool any = false;
            foreach (RadioButton rb in group.Children)
                if ((string)rb.Tag == value) { rb.IsChecked = true; any = true; }
            if (!any) ((RadioButton)group.Children[fallback]).IsChecked = true;
        }

        private static string Picked(Panel group, string old)
        {
            foreach (RadioButton rb in group.Children)
                if (rb.IsChecked == true) return (string)rb.Tag;
            // With no button checked, the previous value is kept unchanged.
            return old;
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // Result is what MainWindow.SettingsClick writes to the window setting after
            // ShowDialog returns true.
            Result = Picked(Chips, Result);
            DialogResult = true;
        }
        private void CancelClick(object sender, RoutedEventArgs e) { DialogResult = false; }
        private void Drag(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    }
}
