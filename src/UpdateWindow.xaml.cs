/*
 * Window with a progress bar that callers update using downloaded and total counts.
 */
using System.Windows;

namespace MireDex;

public partial class UpdateWindow : Window
{
    public UpdateWindow()
    {
        InitializeComponent();
    }

    public void SetProgress(long downloaded, long total)
    {
        Progress.Maximum = total;
        Progress.Value = downloaded;
    }
}
