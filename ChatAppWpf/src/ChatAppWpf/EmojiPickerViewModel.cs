using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CalvaBexSuit.Common;

namespace ChatAppWpf
{
    /// <summary>
    /// The emoji picker's list and open state; picking an emoji closes the picker and hands the
    /// emoji's text to SelectAction.
    /// </summary>
    public class EmojiPickerViewModel : INotifyPropertyChanged
    {
        private bool isOpen;

        public EmojiPickerViewModel(List<Emojis> emojis)
        {
            Emojis = emojis;
            SelectCommand = new DelegateCommand(parameter =>
            {
                ShowEmojiPicker(false);
                SelectAction?.Invoke(char.ConvertFromUtf32(((Emojis)parameter).UtfValue));
            });
        }

        public List<Emojis> Emojis { get; }
        public Action<string> SelectAction { get; set; }
        public ICommand SelectCommand { get; }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                isOpen = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsOpen"));
            }
        }

        public void ShowEmojiPicker(bool show)
        {
            IsOpen = show;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
