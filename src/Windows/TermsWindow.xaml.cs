using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Quavilia.Libs;

namespace Quavilia.Windows
{
    /// <summary>
    /// Terms &amp; Data Notice — a small dialog that renders Terms.Sections
    /// as a vertical stack of gold section titles + Text3 body paragraphs.
    /// </summary>
    public partial class TermsWindow : Window
    {
        public TermsWindow()
        {
            InitializeComponent();

            // Custom title strip — no Window chrome.
            TBTitle.Text = "Terms & Data Notice";
            TBUpdated.Text = "Last updated August 20, 2026";

            // SectionHost exists only after InitializeComponent, so this must come after it.
            BuildSections();
        }

        private void BuildSections()
        {
            // Render each section as `[title]\n[body paragraph]`. Paragraphs
            // are flowing text (no embedded \n) so wrapping is pure layout.
            var goldBrush    = (System.Windows.Media.Brush)Application.Current.FindResource("GoldBrush");
            var bodyBrush    = (System.Windows.Media.Brush)Application.Current.FindResource("Text3");
            // The first title gets no top margin, so the stack starts flush. Every later title
            // gets 16 above it.
            var first = true;
            // If Terms.Sections is empty, the panel stays blank.
            foreach (var (title, body) in Terms.Sections)
            {
                var titleBlock = new TextBlock
                {
                    Text = title,
                    Foreground = goldBrush,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, first ? 0 : 16, 0, 6),
                };
                SectionHost.Children.Add(titleBlock);

                var bodyBlock = new TextBlock
                {
                    Text = body,
                    Foreground = bodyBrush,
                    FontSize = 12,
                    LineHeight = 19,
                    TextWrapping = TextWrapping.Wrap,
                };
                SectionHost.Children.Add(bodyBlock);
                first = false;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => VisualTreeUtil.TitleBarDrag(this, e);
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
