/*
 * Progress window that holds a CancellationTokenSource supplied by the caller; its Cancel button
 * signals that token and closes the window, leaving the running work to react to the cancellation.
 */
using System.Windows;
using System.Threading;

namespace DrariRex.Views
{
    /// <summary>
    /// Interaction logic for ProcessingView.xaml
    /// </summary>
    public partial class ProcessingView : Window
    {
        private CancellationTokenSource _cancellationTokenSource;

        public ProcessingView(CancellationTokenSource cancellationTokenSource)
        {
            InitializeComponent();
            _cancellationTokenSource = cancellationTokenSource;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            Close(); 
        }
    }
}
