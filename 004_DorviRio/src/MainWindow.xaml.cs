using System.Windows;
using DorviRio.ViewModel;

namespace DorviRio
{
    /// <summary>
    /// The sticky note: a banner, the formatting bar, the editor and the update-time line, bound
    /// to MainWindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel = new MainWindowViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.WindowLoaded.Execute(rtbEditor);
        }

        private void rtbEditor_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            _viewModel.UpDateTimeOnTxtChanged?.Execute(rtbEditor);
        }

        private void rtbEditor_SelectionChanged(object sender, RoutedEventArgs e)
        {
            _viewModel.RtbEditor_SelectionChanged?.Execute(rtbEditor);
        }
    }
}
