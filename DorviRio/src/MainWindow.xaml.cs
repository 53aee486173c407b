using System;
using System.Windows;
using System.Windows.Data;
using DorviRio.ViewModel;
using JalveraAccessNotifier;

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
            // The view model changes ViewerLists on its pipe thread.
            BindingOperations.EnableCollectionSynchronization(_viewModel.ViewerLists, _viewModel.ViewerLists);
            DataContext = _viewModel;
            EventListener.SetTopmost += OnSetTopmost;
        }

        /// <summary>
        /// Called from the listener thread. Topmost is cleared first, as setting true again
        /// changes nothing.
        /// </summary>
        void OnSetTopmost()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Topmost = false;
                Topmost = true;
            }));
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
