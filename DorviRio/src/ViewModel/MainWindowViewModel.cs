using CalvaBexSuit.Common;
using DorviRio.Model;
using JalveraAccessNotifier;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace DorviRio.ViewModel
{
    /// <summary>
    /// Represents the ViewModel for the main window that handles Sticky Note display business logics.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        #region VARIABLES

        private string machinename = string.Empty;

        private string titletext = string.Empty;

        private bool isChecked = true;

        private bool enablertbEditor = true;

        private bool IsPipeThreadExit;

        private NamedPipeClientStream pipeClientStream;

        private Brush rtbEditorbackgroundbrush;

        private Brush optionstoolbarbackgroundbrush;

        private Brush updatetimeGridbackgroundbrush;

        private Brush bannerColor;

        private bool isOpenContextmenu;

        private string selectedfontfamily;

        private double selectedfontsize;

        private string updatetimetxt;

        private RichTextBox rtbEditor;

        private bool isButtonBoldChecked;

        private bool isButtonItalicChecked;

        private bool isButtonUnderlineChecked;

        private Visibility showToolBar;

        private Visibility showMenuButton;

        private bool selectAll;

        private bool copy;

        private bool paste;

        private bool isColor1Selected;

        private bool isColor2Selected;

        private bool isColor3Selected;

        private bool isColor4Selected;

        private bool isColor5Selected;

        private bool isColor6Selected;

        private DispatcherTimer clipboardTimer;

        private bool copyPressed;

        private ObservableCollection<ViewerList> viewerLists;

        #endregion

        #region PROPERTIES

        public ObservableCollection<FontFamily> FontFamilies { get; set; }

        public ObservableCollection<double> FontSizes { get; set; }

        public DelegateCommand WindowLoaded { get; set; }

        public DelegateCommand SelectAllCommand { get; set; }

        public DelegateCommand ClearAllCommand { get; set; }

        public DelegateCommand PasteCommand { get; set; }

        public DelegateCommand CopyCommand { get; set; }

        public DelegateCommand SaveAsCommand { get; set; }

        public DelegateCommand ColorChanged { get; set; }

        public DelegateCommand AppCloseCommand { get; set; }

        public DelegateCommand menubuttonGrid_MouseLeftButtonDown { get; set; }

        public DelegateCommand UpDateTimeOnTxtChanged { get; set; }

        public DelegateCommand RtbEditor_SelectionChanged { get; set; }

        /// <summary>
        /// Command codes this window writes to the pipe. CloseApp goes out as the decimal string
        /// "1001" on exit.
        /// </summary>
        public enum StickyNotesCommands
        {
            CloseApp = 1001
        }

        /// <summary>
        /// Codes the server sends as the first '|' field of each pipe line. Add shares the value
        /// 1001 with CloseApp, but the two enums are used in opposite directions on the pipe.
        /// </summary>
        public enum StickyNotesViewStatus
        {
            Add = 1001,
            Remove = 1002,
            Disable = 1003
        }

        /// <summary>
        /// Gets or sets the machine name.
        /// </summary>
        /// <value>
        /// The name of the machine.
        /// </value>
        public string MachineName
        {
            get { return machinename; }
            set
            {
                if (machinename != value)
                {
                    machinename = value;
                    OnPropertyChanged("MachineName");
                }
            }
        }

        /// <summary>
        /// Gets or sets the RtbEditorBackgroundBrush.
        /// </summary>
        /// <value>
        /// The RtbEditorBackgroundBrush.
        /// </value>
        public Brush RtbEditorBackgroundBrush
        {
            get { return rtbEditorbackgroundbrush; }
            set
            {
                if (rtbEditorbackgroundbrush != value)
                {
                    rtbEditorbackgroundbrush = value;
                    OnPropertyChanged("RtbEditorBackgroundBrush");
                }
            }
        }

        /// <summary>
        /// Gets or sets the OptionsToolBarBackgroundBrush.
        /// </summary>
        /// <value>
        /// The OptionsToolBarBackgroundBrush.
        /// </value>
        public Brush OptionsToolBarBackgroundBrush
        {
            get { return optionstoolbarbackgroundbrush; }
            set
            {
                if (optionstoolbarbackgroundbrush != value)
                {
                    optionstoolbarbackgroundbrush = value;
                    OnPropertyChanged("OptionsToolBarBackgroundBrush");
                }
            }
        }

        /// <summary>
        /// Gets or sets the BannerColor.
        /// </summary>
        /// <value>
        /// The BannerColor.
        /// </value>
        public Brush BannerColor
        {
            get { return bannerColor; }
            set
            {
                if (bannerColor != value)
                {
                    bannerColor = value;
                    OnPropertyChanged("BannerColor");
                }
            }
        }

        /// <summary>
        /// Gets or sets the UpdatetimeGrid Brush.
        /// </summary>
        /// <value>
        /// The UpdatetimeGridBackgroundBrush.
        /// </value>
        public Brush UpdatetimeGridBackgroundBrush
        {
            get { return updatetimeGridbackgroundbrush; }
            set
            {
                if (updatetimeGridbackgroundbrush != value)
                {
                    updatetimeGridbackgroundbrush = value;
                    OnPropertyChanged("UpdatetimeGridBackgroundBrush");
                }
            }
        }

        /// <summary>
        /// Gets or sets the IsOpenContextmenu.
        /// </summary>
        /// <value>
        /// The IsOpenContextmenu.
        /// </value>
        public bool IsOpenContextmenu
        {
            get { return isOpenContextmenu; }
            set
            {
                if (isOpenContextmenu != value)
                {
                    isOpenContextmenu = value;
                    OnPropertyChanged("IsOpenContextmenu");
                }
            }
        }

        /// <summary>
        /// Gets or sets the SelectedFont family.
        /// </summary>
        /// <value>
        /// The SelectedFontfamily.
        /// </value>
        public string SelectedFontfamily
        {
            get
            {
                return selectedfontfamily;
            }
            set
            {
                if (this.selectedfontfamily != value)
                {
                    this.selectedfontfamily = value;
                    OnPropertyChanged("SelectedFontfamily");

                    // Pushes the new family into the document after notifying. This does nothing
                    // until the editor has been loaded.
                    this.OnFontFamilyComboBoxSelectionChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the SelectedFontSize.
        /// </summary>
        /// <value>
        /// The SelectedFontSize.
        /// </value>
        public double SelectedFontSize
        {
            get
            {
                return selectedfontsize;
            }
            set
            {
                if (this.selectedfontsize != value)
                {
                    this.selectedfontsize = value;
                    OnPropertyChanged("SelectedFontSize");

                    // Pushes the new size into the document after notifying. This does nothing
                    // until the editor has been loaded.
                    this.OnFontSizeComboBoxSelectionChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the Updatetimetxt.
        /// </summary>
        /// <value>
        /// The Updatetimetxt.
        /// </value>
        public string Updatetimetxt
        {
            get { return updatetimetxt; }
            set
            {
                if (updatetimetxt != value)
                {
                    updatetimetxt = value;
                    OnPropertyChanged("Updatetimetxt");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is button bold checked.
        /// </summary>
        /// <value>
        /// <c>true</c> if is button bold checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsButtonBoldChecked
        {
            get { return isButtonBoldChecked; }
            set
            {
                if (this.isButtonBoldChecked != value)
                {
                    this.isButtonBoldChecked = value;
                    OnPropertyChanged("IsButtonBoldChecked");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is button Italic checked.
        /// </summary>
        /// <value>
        /// <c>true</c> if is button Italic checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsButtonItalicChecked
        {
            get { return isButtonItalicChecked; }
            set
            {
                if (this.isButtonItalicChecked != value)
                {
                    this.isButtonItalicChecked = value;
                    OnPropertyChanged("IsButtonItalicChecked");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is button Underline checked.
        /// </summary>
        /// <value>
        /// <c>true</c> if is button Underline checked; otherwise, <c>false</c>.
        /// </value>
        public bool IsButtonUnderlineChecked
        {
            get { return isButtonUnderlineChecked; }
            set
            {
                if (this.isButtonUnderlineChecked != value)
                {
                    this.isButtonUnderlineChecked = value;
                    OnPropertyChanged("IsButtonUnderlineChecked");
                }
            }
        }

        /// <summary>
        /// Gets the show tool bar.
        /// </summary>
        /// <value>
        /// The show tool bar.
        /// </value>
        public Visibility ShowToolBar
        {
            get
            {
                return showToolBar;
            }
            set
            {
                if (this.showToolBar != value)
                {
                    this.showToolBar = value;
                    OnPropertyChanged("ShowToolBar");
                }
            }
        }

        /// <summary>
        /// Gets the show menu button.
        /// </summary>
        /// <value>
        /// The show menu button.
        /// </value>
        public Visibility ShowMenuButton
        {
            get
            {
                return showMenuButton;
            }
            set
            {
                if (this.showMenuButton != value)
                {
                    this.showMenuButton = value;
                    OnPropertyChanged("ShowMenuButton");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the tool bar is shown.
        /// </summary>
        /// <value>
        /// <c>true</c> if the tool bar is shown; otherwise, <c>false</c>.
        /// </value>
        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                if (this.isChecked != value)
                {
                    this.isChecked = value;
                    OnPropertyChanged("IsChecked");
                    // showToolBar starts at Visibility's default value, Visible. That matches
                    // isChecked starting true, so no update is needed at construction.
                    ShowToolBar = IsChecked ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is select all enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if is select all enabled; otherwise, <c>false</c>.
        /// </value>
        public bool SelectAll
        {
            get { return selectAll; }
            set
            {
                if (this.selectAll != value)
                {
                    this.selectAll = value;
                    OnPropertyChanged("SelectAll");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is copy enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if is copy enabled; otherwise, <c>false</c>.
        /// </value>
        public bool Copy
        {
            get { return copy; }
            set
            {
                if (this.copy != value)
                {
                    this.copy = value;
                    OnPropertyChanged("Copy");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether enable paste.
        /// </summary>
        /// <value>
        /// <c>true</c> if enable paste; otherwise, <c>false</c>.
        /// </value>
        public bool Paste
        {
            get { return paste; }
            set
            {
                if (this.paste != value)
                {
                    this.paste = value;
                    OnPropertyChanged("Paste");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color1 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color1 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor1Selected
        {
            get { return isColor1Selected; }
            set
            {
                if (this.isColor1Selected != value)
                {
                    this.isColor1Selected = value;
                    OnPropertyChanged("IsColor1Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color2 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color2 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor2Selected
        {
            get { return isColor2Selected; }
            set
            {
                if (this.isColor2Selected != value)
                {
                    this.isColor2Selected = value;
                    OnPropertyChanged("IsColor2Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color3 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color3 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor3Selected
        {
            get { return isColor3Selected; }
            set
            {
                if (this.isColor3Selected != value)
                {
                    this.isColor3Selected = value;
                    OnPropertyChanged("IsColor3Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color4 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color4 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor4Selected
        {
            get { return isColor4Selected; }
            set
            {
                if (this.isColor4Selected != value)
                {
                    this.isColor4Selected = value;
                    OnPropertyChanged("IsColor4Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color5 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color5 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor5Selected
        {
            get { return isColor5Selected; }
            set
            {
                if (this.isColor5Selected != value)
                {
                    this.isColor5Selected = value;
                    OnPropertyChanged("IsColor5Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether is color6 selected.
        /// </summary>
        /// <value>
        /// <c>true</c> if is color6 selected; otherwise, <c>false</c>.
        /// </value>
        public bool IsColor6Selected
        {
            get { return isColor6Selected; }
            set
            {
                if (this.isColor6Selected != value)
                {
                    this.isColor6Selected = value;
                    OnPropertyChanged("IsColor6Selected");
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the editor is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if the editor is enabled; otherwise, <c>false</c>.
        /// </value>
        public bool EnableRtbEditor
        {
            get { return enablertbEditor; }
            set
            {
                if (enablertbEditor != value)
                {
                    enablertbEditor = value;
                    OnPropertyChanged("EnableRtbEditor");
                    // Locking the editor also hides the menu button. showMenuButton starts
                    // Visible, which matches enablertbEditor's initial true.
                    ShowMenuButton = EnableRtbEditor ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }

        public ObservableCollection<ViewerList> ViewerLists
        {
            get
            {
                return viewerLists;
            }
            set
            {
                // Assigning a new collection raises no PropertyChanged, so bindings only follow
                // changes made to the existing instance.
                viewerLists = value;
            }
        }

        /// <summary>
        /// Gets or sets the title text
        /// </summary>
        /// <value>
        /// The title text.
        /// </value>
        public string Titletext
        {
            get
            {
                return titletext;
            }

            set
            {
                // Notifies on every assignment, even when the text is unchanged.
                titletext = value;
                OnPropertyChanged("Titletext");
            }
        }

        /// <summary>
        /// Gets the Language .
        /// </summary>
        /// <value>
        /// The Language.
        /// </value>
        public string Language
        {
            get
            {
                // Read from ResourceLoader on each get. No change notification is ever raised for
                // it.
                return ResourceLoader.Instance.GetLanguageSelected();
            }
        }

        #endregion

        #region FUNCTIONS

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
        /// </summary>
        public MainWindowViewModel()
        {
            // Order: initialize creates the commands and the collections the view binds to, then
            // SetValues sets the title and banner.
            this.initialize();
            SetValues();
            EventListener.StartWaitforScribblerLaunchThread();
        }

        /// <summary>
        /// Sets the values.
        /// </summary>
        private void SetValues()
        {
            this.Titletext = "CalvaBex Performance";
            // The banner brush is separate from the note palette, and ChangeColor never alters it.
            this.BannerColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0071bc"));
        }

        /// <summary>
        /// Initializes the properties.
        /// </summary>
        private void initialize()
        {
            // Any exception here is swallowed and ends setup early. Steps after the failing one,
            // such as the pipe client or the clipboard timer, then never start.
            try
            {
                //Change the color.
                ChangeColor("#FFFFFF", "#D8E6ED", "#EEF4F7"); // Color6

                // Get the list of fonts in the registered font collection.
                this.FontFamilies = new ObservableCollection<FontFamily>(Fonts.SystemFontFamilies.OrderBy(f => f.Source));

                // Initialize gridview.
                viewerLists = new ObservableCollection<ViewerList>();

                // Set up selected font and size.
                FontSizes = new ObservableCollection<double> { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
                // rtbEditor is still null at this point, so these setters only set the combo box
                // selections. Their handlers return without touching the document.
                SelectedFontfamily = "Segoe UI";
                this.SelectedFontSize = 16;

                this.SelectAll = false;
                this.Copy = false;
                // Paste starts enabled when the clipboard already holds text from another program.
                try
                {
                    this.Paste = System.Windows.Clipboard.ContainsText();
                }
                catch (Exception ex)
                {
                    // Another program holds the clipboard open; the timer asks again.
                }

                this.RegisterEvents(true);
                // Matches the Color6 palette applied at the top of this method.
                this.IsColor6Selected = true;
                // Set on the field, so no PropertyChanged is raised for this value.
                isOpenContextmenu = true;
                EnableRtbEditor = true;
                // The pipe work runs on a background thread, so this returns before the pipe
                // connects.
                StartStickyNotesPipeClient("DorviRioPipe");
                initializeClipboardTimer();
            }
            catch (Exception ex)
            {
            }
        }

        #region Register/Unregister Events

        /// <summary>
        /// Register all the command bindings and events.
        /// </summary>
        /// <param name="isRegister">whether to register or unregister the command</param>
        public void RegisterEvents(bool isRegister)
        {
            if (isRegister)
            {
                // These are auto-properties that raise no PropertyChanged, so they must be
                // assigned before the view binds to them.
                this.WindowLoaded = new DelegateCommand(this.OnWindowLoaded);
                this.SaveAsCommand = new DelegateCommand(this.OnSaveAsClicked);
                this.SelectAllCommand = new DelegateCommand(this.OnSelectAllClicked);
                this.ClearAllCommand = new DelegateCommand(this.OnClearAllClicked);
                this.CopyCommand = new DelegateCommand(this.OnCopyClicked);
                this.PasteCommand = new DelegateCommand(this.OnPasteClicked);
                this.ColorChanged = new DelegateCommand(this.OnColorChanged);
                this.menubuttonGrid_MouseLeftButtonDown = new DelegateCommand(this.OnmenubuttonGrid_MouseLeftButtonDown);
                this.UpDateTimeOnTxtChanged = new DelegateCommand(this.OnUpDateTimeOnTxtChanged);
                this.RtbEditor_SelectionChanged = new DelegateCommand(this.OnRtbEditor_SelectionChanged);
                // Current_Exit undoes all of this by calling RegisterEvents(false).
                Application.Current.Exit += this.Current_Exit;
            }
            else
            {
                this.WindowLoaded = null;
                this.SaveAsCommand = null;
                this.SelectAllCommand = null;
                this.ClearAllCommand = null;
                this.CopyCommand = null;
                this.PasteCommand = null;
                this.ColorChanged = null;
                this.AppCloseCommand = null;
                this.menubuttonGrid_MouseLeftButtonDown = null;
                this.UpDateTimeOnTxtChanged = null;
                this.RtbEditor_SelectionChanged = null;
                if (!(object.ReferenceEquals(this.rtbEditor, null)))
                {
                    this.rtbEditor.PreviewKeyDown -= this.rtbEditor_PreviewKeyDown;
                }

                // The timer is nulled by this call, so this branch must run only once.
                this.DisposeClipboardTimer();
                Application.Current.Exit -= this.Current_Exit;
            }
        }

        private void initializeClipboardTimer()
        {
            clipboardTimer = new DispatcherTimer();
            // WPF's Clipboard raises no change event, so paste availability is polled once a
            // second on the UI thread.
            clipboardTimer.Interval = TimeSpan.FromSeconds(1);
            clipboardTimer.Tick += ClipboardTimer_Tick;
            clipboardTimer.Start();
        }

        private void ClipboardTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // After an in-app copy, copyPressed keeps Paste enabled even if the clipboard check
                // fails. It stays set until the next paste clears it.
                this.Paste = Clipboard.ContainsText() || copyPressed;

                // Copy is only turned off here. Selection changes and Select All turn it back on.
                if (IsRtbEditorEmpty())
                {
                    this.Copy = false;
                }
            }
            catch (Exception ex)
            {
                // Another program holds the clipboard open; the next tick asks again.
            }
        }

        public void DisposeClipboardTimer()
        {
            // Precondition: clipboardTimer must be non-null. A second call would dereference null.
            clipboardTimer.Stop();
            clipboardTimer.Tick -= ClipboardTimer_Tick;
            clipboardTimer = null;
        }

        /// <summary>
        /// Called when [window loaded].
        /// </summary>
        private void OnWindowLoaded(object x)
        {
            // The command parameter must be the RichTextBox; any other type throws
            // InvalidCastException. Null is accepted and leaves the editor unhooked.
            rtbEditor = (RichTextBox)x;

            if (!(object.ReferenceEquals(this.rtbEditor, null)))
            {
                this.rtbEditor.Focus();
                this.rtbEditor.PreviewKeyDown += this.rtbEditor_PreviewKeyDown;
                // The preview handler sees copy commands from Ctrl+C and the built-in context
                // menu, which do not go through OnCopyClicked.
                CommandManager.AddPreviewExecutedHandler(this.rtbEditor, this.rtbEditor_PreviewExecuted);
            }
        }

        /// <summary>
        /// Called when [application exit].
        /// </summary>
        /// <param name="sender">Source of the event.</param>
        /// <param name="e">Event data.</param>
        private void Current_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // Commands are unhooked and the timer stopped first. The CloseApp line must go out
                // before ClosePipe, because WriteStickyNotepipe writes only while the stream is
                // connected.
                this.RegisterEvents(false);
                this.WriteStickyNotepipe(((int)StickyNotesCommands.CloseApp).ToString());
                this.ClosePipe();
                EventListener.IsAppExit = true;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Called when [color changed].
        /// </summary>
        private void OnColorChanged(object x)
        {
            // A null parameter throws here. A name outside Color1 to Color6 clears all six flags
            // and leaves the brushes unchanged.
            string selectedcolor = x.ToString();
            IsColor1Selected = false;
            IsColor2Selected = false;
            IsColor3Selected = false;
            IsColor4Selected = false;
            IsColor5Selected = false;
            IsColor6Selected = false;

            // Each palette is editor background, toolbar background, then update-time bar
            // background. Only Color6 uses a different third shade.
            if (string.Equals(selectedcolor, "Color1"))
            {
                IsColor1Selected = true;
                ChangeColor("#FEFBD0", "#E5E793", "#E5E793");
            }
            else if (string.Equals(selectedcolor, "Color2"))
            {
                IsColor2Selected = true;
                ChangeColor("#FAE8FE", "#E4C9FC", "#E4C9FC");
            }
            else if (string.Equals(selectedcolor, "Color3"))
            {
                IsColor3Selected = true;
                ChangeColor("#F0FFBE", "#D9F998", "#D9F998");
            }
            else if (string.Equals(selectedcolor, "Color4"))
            {
                IsColor4Selected = true;
                ChangeColor("#E4F2FD", "#C5E4F9", "#C5E4F9");
            }
            else if (string.Equals(selectedcolor, "Color5"))
            {
                IsColor5Selected = true;
                ChangeColor("#FEEFC6", "#E8DBA7", "#E8DBA7");
            }
            else if (string.Equals(selectedcolor, "Color6"))
            {
                IsColor6Selected = true;
                ChangeColor("#FFFFFF", "#D8E6ED", "#EEF4F7");
            }
        }

        /// <summary>
        /// Changes the color.
        /// </summary>
        /// <param name="rtbEditorBackgroundBrush">The RTB editor background brush.</param>
        /// <param name="optionsToolBarBackgroundBrush">The options tool bar background brush.</param>
        /// <param name="updatetimeGridBackgroundBrush">The update time grid background brush.</param>
        private void ChangeColor(string rtbEditorBackgroundBrush, string optionsToolBarBackgroundBrush, string updatetimeGridBackgroundBrush)
        {
            this.RtbEditorBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(rtbEditorBackgroundBrush));
            this.OptionsToolBarBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(optionsToolBarBackgroundBrush));
            this.UpdatetimeGridBackgroundBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(updatetimeGridBackgroundBrush));
            // Picking a colour closes the context menu. This also runs once during initialize.
            IsOpenContextmenu = false;
        }

        /// <summary>
        /// Called when [save as clicked].
        /// </summary>
        private void OnSaveAsClicked(object x)
        {
            try
            {
                // Whitespace-only notes are not saved, and no dialog appears.
                if (!this.IsRtbEditorEmpty())
                {
                    Microsoft.Win32.SaveFileDialog savefile = new Microsoft.Win32.SaveFileDialog();
                    savefile.Filter = "Rich Text Format (*.rtf)|*.rtf|All files (*.*)|*.*";
                    savefile.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                    if (savefile.ShowDialog() == true)
                    {
                        // FileMode.Create overwrites an existing file. The content is written as
                        // RTF even if the user picks "All files" and another extension.
                        using (FileStream fileStream = new FileStream(savefile.FileName, FileMode.Create))
                        {
                            TextRange tr = new TextRange(this.rtbEditor?.Document.ContentStart, this.rtbEditor?.Document.ContentEnd);
                            tr.Save(fileStream, System.Windows.DataFormats.Rtf);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        // Initialize the StickyNotes Pipe Client thread for launching Client
        private void StartStickyNotesPipeClient(string StickyNotespipeName)
        {
            try
            {
                this.IsPipeThreadExit = false;

                // Creates a new thread for almost all the time receives messages from the pipe.
                Thread stickyNotespipeClientThread = new Thread(() =>
                {
                    this.connectionPipe(StickyNotespipeName);
                })
                {
                    // As a background thread, a Connect or ReadLine that never returns does not
                    // keep the process alive after the window closes.
                    IsBackground = true
                };

                stickyNotespipeClientThread.Start();
            }
            catch (Exception ex)
            {
            }
        }

        // Connect to the pipe or wait until the Pipe is closed or close the Client.
        private void connectionPipe(string StickyNotespipeName)
        {
            try
            {
                // Setup the named pipe client connection based on the name, direction and the options.
                this.pipeClientStream = new NamedPipeClientStream(".", StickyNotespipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                this.pipeClientStream.Connect();

                // Receive the message for server.
                this.ReadPipe();
            }
            catch (Exception ex)
            {
            }
        }

        private void ReadPipe()
        {
            try
            {
                // Disposing the reader also disposes pipeClientStream.
                using (StreamReader streamReader = new StreamReader(this.pipeClientStream))
                {
                    // ReadLine returns null at end of stream. Null and blank lines both just sleep
                    // 10 ms, so the loop ends only when IsPipeThreadExit is set or a read throws.
                    while (!this.IsPipeThreadExit)
                    {
                        var message = streamReader.ReadLine();
                        if (!(string.IsNullOrWhiteSpace(message)))
                        {
                            // This runs on the pipe thread, not the UI thread.
                            this.ReadStickyNotespipe(message);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Read the messages from the server and does  the required action.
        /// </summary>
        /// <param name="message">The message.</param>
        public void ReadStickyNotespipe(string message)
        {
            try
            {
                // The message format is "code|machineName|machineId"; for example, "1001|PC-7|42"
                // adds machine "PC-7" with id "42". A non-numeric code makes int.Parse throw, and
                // the line is ignored.
                var splitArray = message.Split('|');
                int status = int.Parse(splitArray[0]);

                // A present but blank name becomes the localized "Unknown". A missing name field
                // gives an empty name, and a missing id field an empty id.
                string machineName = splitArray.Length > 1 ? (string.IsNullOrWhiteSpace(splitArray[1]) ? ResourceLoader.Instance.LoadString("Unknown") : splitArray[1]) : string.Empty;
                string machineId = splitArray.Length > 2 ? splitArray[2] : string.Empty;

                // The window lets WPF take these changes from the pipe thread under this lock.
                lock (ViewerLists)
                {
                    if (status == (int)StickyNotesViewStatus.Add)
                    {
                        // Open the stickynote.
                        MachineName = machineName;
                        // Add also unlocks an editor that an earlier Disable had locked.
                        EnableRtbEditor = true;
                        // Entries are keyed by MachineId. A repeated Add for a known id still updates
                        // MachineName, but leaves the stored entry and its name as they were.
                        if (!(ViewerLists.Any(x => x.MachineId == machineId)))
                        {
                            ViewerLists.Add(
                            new ViewerList()
                            {
                                MachineName = machineName,
                                MachineId = machineId
                            });
                        }
                    }
                    else if (status == (int)StickyNotesViewStatus.Remove)
                    {
                        // Remove the view
                        this.RemoveDetail(machineId);
                    }
                    else if (status == (int)StickyNotesViewStatus.Disable)
                    {
                        // Disable StickyNote
                        EnableRtbEditor = false;
                        // Disable locks the editor, which also hides the menu button, and forgets
                        // every viewer. A later Add unlocks it again.
                        ViewerLists.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void RemoveDetail(string machineId)
        {
            // Only the first entry with a matching id is removed. An unknown id changes nothing.
            var removedViewer = ViewerLists.ToList().Find(i => i.MachineId == machineId);

            if (removedViewer != null)
            {
                ViewerLists.Remove(removedViewer);
                // The header falls back to the first remaining viewer. When none remain, it keeps
                // showing the removed machine's name.
                MachineName = ViewerLists.Any() ? ViewerLists.FirstOrDefault().MachineName : removedViewer.MachineName;
            }
        }

        private void ClosePipe()
        {
            try
            {
                if (!object.ReferenceEquals(this.pipeClientStream, null))
                {
                    // Nulling the field makes later WriteStickyNotepipe calls skip writing.
                    this.pipeClientStream.Close();
                    this.pipeClientStream = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Writes the given value as one line. Current_Exit passes the CloseApp code in this
        /// parameter.
        /// </summary>
        public void WriteStickyNotepipe(string message)
        {
            try
            {
                if (!(object.ReferenceEquals(this.pipeClientStream, null)) && this.pipeClientStream.IsConnected)
                {
                    // The writer is flushed but not disposed, because disposing it would also
                    // close the pipe stream.
                    StreamWriter streamWriter = new StreamWriter(this.pipeClientStream);
                    streamWriter.WriteLine(message);
                    streamWriter.Flush();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Called when [select all clicked].
        /// </summary>
        /// <param name="x">The x.</param>
        private void OnSelectAllClicked(object x)
        {
            try
            {
                // Focus comes first so the selection is visible. Select All turns Copy on and
                // Paste off.
                this.rtbEditor?.Focus();
                this.rtbEditor?.SelectAll();
                this.Copy = true;
                this.Paste = false;
            }
            catch (Exception ex)
            {
            }
        }

        private void rtbEditor_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (!this.IsRtbEditorEmpty())
            {
                // Keyboard or menu copy updates the buttons the same way OnCopyClicked does, but
                // leaves copyPressed unchanged.
                if (e.Command == ApplicationCommands.Copy)
                {
                    this.Copy = false;
                    this.Paste = true;
                }
            }
        }

        private void rtbEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With an empty editor these shortcuts are not intercepted, so Ctrl+V falls through to
            // the RichTextBox's own paste.
            if (!this.IsRtbEditorEmpty())
            {
                // Ctrl+A needs Control alone. Ctrl+V below also matches with Shift or Alt held.
                if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    this.Copy = true;
                    this.Paste = false;
                }

                if (e.Key == Key.V && ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
                {
                    // Handling the key suppresses the built-in paste, so only trimmed plain text
                    // is inserted.
                    e.Handled = true;
                    this.PasteContent();
                }
            }
        }

        /// <summary>
        /// Called when [paste clicked].
        /// </summary>
        /// <param name="sender">The sender.</param>
        private void OnPasteClicked(object sender)
        {
            this.PasteContent();
        }

        private void PasteContent()
        {
            try
            {
                // Cleared even when the clipboard holds no text.
                copyPressed = false;
                if (Clipboard.ContainsText())
                {
                    string data = Clipboard.GetText();
                    // Trim drops leading and trailing whitespace and line breaks; for example, "
                    // abc\r\n" is inserted as "abc".
                    data = data.Trim();
                    TextPointer point = this.rtbEditor.CaretPosition;
                    point.InsertTextInRun(data);
                    // Moves the caret past the inserted text, so three characters give offset 3.
                    // Before the window has loaded, rtbEditor is null and the resulting exception
                    // is swallowed.
                    this.rtbEditor.CaretPosition = point.GetPositionAtOffset(data.Length);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Called when [copy clicked].
        /// </summary>
        /// <param name="x">The x.</param>
        private void OnCopyClicked(object x)
        {
            try
            {
                // With no editor, the lifted comparison null > 0 is false, so nothing happens.
                if (this.rtbEditor?.Selection.Text.Length > 0)
                {
                    this.Copy = false;
                    this.Paste = true;
                    this.copyPressed = true;
                    TextRange tr = new TextRange(this.rtbEditor.Selection.Start, this.rtbEditor.Selection.End);
                    // Only plain text goes to the clipboard; formatting is dropped.
                    Clipboard.SetText(tr.Text, TextDataFormat.Text);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Called when [clear all clicked].
        /// </summary>
        /// <param name="x">The x.</param>
        private void OnClearAllClicked(object x)
        {
            // Removes every block. The font family and size set on the Document itself stay.
            this.rtbEditor?.Document.Blocks.Clear();
        }

        private void OnRtbEditor_SelectionChanged(object x)
        {
            // Copy is only switched on here, never off.
            if (!this.rtbEditor.Selection.IsEmpty)
            {
                this.Copy = true;
            }

            object isButtonbold = this.rtbEditor?.Selection.GetPropertyValue(TextElement.FontWeightProperty);
            // A selection with mixed formatting returns UnsetValue, which leaves the button
            // unchecked.
            this.IsButtonBoldChecked = (isButtonbold != DependencyProperty.UnsetValue) && (isButtonbold.Equals(FontWeights.Bold));

            object isButtonitalic = this.rtbEditor?.Selection.GetPropertyValue(TextElement.FontStyleProperty);
            this.IsButtonItalicChecked = (isButtonitalic != DependencyProperty.UnsetValue) && (isButtonitalic.Equals(FontStyles.Italic));

            Object isButtonunderline = this.rtbEditor?.Selection.GetPropertyValue(Inline.TextDecorationsProperty);
            this.IsButtonUnderlineChecked = (isButtonunderline != DependencyProperty.UnsetValue) && (isButtonunderline.Equals(TextDecorations.Underline));
        }

        private void OnUpDateTimeOnTxtChanged(object x)
        {
            try
            {
                // Select All is enabled only when the note holds non-whitespace text.
                this.SelectAll = !this.IsRtbEditorEmpty();
                // The time is local, day-first and 24-hour. In a custom format, "/" is replaced by
                // the current culture's date separator.
                this.Updatetimetxt = " " + ResourceLoader.Instance.LoadString("LastUpadtedOn") + " " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception ex)
            {
            }
        }

        private void OnFontSizeComboBoxSelectionChanged()
        {
            if (object.ReferenceEquals(this.rtbEditor, null))
            {
                return;
            }

            // Applies to the whole document rather than the selection. A size set before the
            // editor loads never reaches the document.
            this.rtbEditor.Document.FontSize = SelectedFontSize;
        }

        private void OnFontFamilyComboBoxSelectionChanged()
        {
            if (object.ReferenceEquals(this.rtbEditor, null))
            {
                return;
            }

            // Applies to the whole document rather than the selection. A family set before the
            // editor loads never reaches the document.
            this.rtbEditor.Document.FontFamily = new FontFamily(SelectedFontfamily);
        }

        private void OnmenubuttonGrid_MouseLeftButtonDown(object x)
        {
            this.IsOpenContextmenu = true;
        }

        private bool IsRtbEditorEmpty()
        {
            // Whitespace-only content counts as empty.
            return string.IsNullOrWhiteSpace(new TextRange(this.rtbEditor?.Document.ContentStart, this.rtbEditor?.Document.ContentEnd).Text);
        }
        #endregion

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        // Create the OnPropertyChanged method to raise the event
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            // The setters pass property names explicitly. CallerMemberName fills in the name only
            // when none is passed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
