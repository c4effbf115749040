using System.Windows.Controls;

namespace Quavilia.Controls;

/// <summary>
/// Interaction logic for DownloadStatus.xaml
/// </summary>
public partial class DownloadStatus : UserControl
{
    /// <summary>
    /// Only builds the XAML. The named text blocks start empty, and the progress bar runs from 0 to
    /// 100.
    /// </summary>
    public DownloadStatus()
    {
        InitializeComponent();
    }
}
