/*
 * View model for a modal message dialog. Define picks the title-bar color and cancel-button
 * visibility from a style code, and fills in a default title when none is set. The confirm command
 * sets Reply to 1 and closes the Window passed as the command parameter. The cancel command closes
 * that window without touching Reply. MessageElements starts as an empty list of inlines.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System;
using System.Windows.Media;

namespace DentalCAM.ViewModels
{
    public class MessageWindowViewModel : ViewModelBase
    {
        #region Fields
        /// <summary>
        /// Defaults to the localized "Confirm" text; Define replaces it only when it is given a
        /// non-null text.
        /// </summary>
        private string _confirmButtonText = Unclassified.TxLib.Tx.T("Confirm");
        private string _titleText;
        private List<Inline> _messageElements;
        private Brush _titleBarColor;
        private Visibility _cancelButtonVisibility;
        #endregion
        #region Properties
        /// <summary>
        /// 1 - confirmed
        /// </summary>
        public short Reply { get; set; }
        public string TitleText { get => _titleText; set { _titleText = value; OnPropertyChanged("TitleText"); } }
        public List<Inline> MessageElements { get => _messageElements; set { _messageElements = value; OnPropertyChanged("MessageElements"); } }

        /// <summary>
        /// the title bar color
        /// </summary>
        public Brush TitleBarColor { get => _titleBarColor; set { _titleBarColor = value; OnPropertyChanged("TitleBarColor"); } }
         
        /// <summary>
        /// cancel button visibility
        /// </summary>
        public Visibility CancelButtonVisibility { get => _cancelButtonVisibility; set { _cancelButtonVisibility = value; OnPropertyChanged("CancelButtonVisibility"); } }
        public Action<string> OnClose { get; set; }
        public DelegateCommand CancelButtonPressedCommand { get; private set; }

        public string ConfirmButtonText 
        { 
            get => _confirmButtonText; 
            set 
            {
                // Assigning the same text again returns early, so no PropertyChanged event is
                // raised.
                if(_confirmButtonText == value)
                {
                    return;
                }
                _confirmButtonText = value; 
                OnPropertyChanged("ConfirmButtonText");
            } 
        }
        public DelegateCommand ConfirmButtonPressedCommand { get; private set; }
        #endregion

        #region Constructors
        public MessageWindowViewModel()
        {
            this.ConfirmButtonPressedCommand = new DelegateCommand((parameter) =>
            {
                // The bound command parameter is expected to be the dialog's Window. Reply is set
                // before the window closes, so the caller can read 1 once the dialog is gone.
                var w = parameter as Window;
                Reply = 1;
                w.Close();
            }, null);
            this.CancelButtonPressedCommand = new DelegateCommand((parameter) =>
            {
                // Cancel leaves Reply untouched, so it keeps its previous value, which is 0 on a
                // new instance.
                var w = parameter as Window;
                w.Close();

            }, null);
            this.MessageElements = new List<Inline>();
        }
        #endregion
        /// <summary>
        /// define message window style 
        /// </summary>
        /// <param name="style">1:yellow,2 red,3 danger</param>
        public void Define(short style, bool isCancelButtonVisible = true, string confirmButtonText = null)
        {
            BrushConverter converter = new BrushConverter();

            // Styles 1 and 3 follow isCancelButtonVisible, while style 2 always collapses the
            // cancel button. Any other style code leaves both the color and the visibility as they
            // were.
            if (style == 1)
            {
                TitleBarColor = (Brush)converter.ConvertFromString("#ECCF03");
                CancelButtonVisibility = isCancelButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (style == 2)
            {
                TitleBarColor = (Brush)converter.ConvertFromString("#F87168");
                CancelButtonVisibility = Visibility.Collapsed;//hide by default
            }
            else if (style == 3)
            {
                TitleBarColor = (Brush)converter.ConvertFromString("#333537");
                CancelButtonVisibility = isCancelButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            }
            if(confirmButtonText != null)
            {
                ConfirmButtonText = confirmButtonText;
            }
            // A title set before Define is kept. A null, empty or whitespace-only title becomes
            // "DentalCAM".
            if (string.IsNullOrWhiteSpace(TitleText))
            {
                TitleText = "DentalCAM";
            }
        }
    }
}
