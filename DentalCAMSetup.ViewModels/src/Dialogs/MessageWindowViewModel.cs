/*
 * Backs a message dialog whose label, focus and button layout are set through bindable properties
 * and Mediator messages. The constructor subscribes to "MessageLabelTextUpdated" to set the label
 * and to "MessageCallDefine" to run Define with a style number, which resets MyReply and picks
 * text-box and button visibility. Text typed in the box is rebroadcast as "MessageTextBoxUpdated".
 * Confirm sets MyReply to 1 and closes the window only when the continueLoop callback returns
 * false, while Cancel sets it to 0 and closes the window. On activation, focus goes to the text
 * box when it is visible, otherwise to the second button.
 */
using System;
using System.Windows;
using DentalCAM.Utils;

namespace DentalCAMSetup.ViewModels.Dialogs
{
    public class MessageWindowViewModel : ViewModelBase
    {
        private Visibility _textBoxVisibility;
        private Visibility _windowVisibility;

        private bool _isTextBoxFocused;
        /// <summary>
        /// One entry per dialog button (two in all); after an element changes, the whole array is
        /// replaced by a copy so the setter raises a change notification that element writes alone
        /// would not.
        /// </summary>
        private bool[] _isButtonFocused;

        private string _messageLabelText;

        private string _textBoxText;
        private string _passwordText;

        /// <summary>
        /// Two entries, one per button, all Visible (the enum's zero value) when created; only
        /// style 1 changes one, hiding button 0.
        /// </summary>
        private Visibility[] _buttonsVisibility;

        private string _title;

        /// <summary>
        /// 1 after Confirm; 0 after Cancel or after each Define call.
        /// </summary>
        public short MyReply { get; set; }
        public DelegateCommand ActivateWindowCommand { get; private set; }
        public DelegateCommand ConfirmButtonPressedCommand { get; private set; }
        public DelegateCommand CancelButtonPressedCommand { get; private set; }

        public Visibility TextBoxVisibility
        {
            get
            {
                return this._textBoxVisibility;
            }
            set
            {
                this._textBoxVisibility = value;
                this.OnPropertyChanged("TextBoxVisibility");
            }
        }

        public Visibility WindowVisibility
        {
            get
            {
                return this._windowVisibility;
            }
            set
            {
                this._windowVisibility = value;
                this.OnPropertyChanged("WindowVisibility");
            }
        }

        public bool IsTextBoxFocused
        {
            get
            {
                return this._isTextBoxFocused;
            }
            set
            {
                this._isTextBoxFocused = value;
                this.OnPropertyChanged("IsTextBoxFocused");
            }
        }

        public bool[] IsButtonFocused
        {
            get
            {
                return this._isButtonFocused;
            }
            set
            {
                this._isButtonFocused = value;
                this.OnPropertyChanged("IsButtonFocused");
            }
        }

        public string MessageLabelText
        {
            get
            {
                return this._messageLabelText;
            }
            set
            {
                this._messageLabelText = value;
                OnPropertyChanged("MessageLabelText");
            }
        }

        #region TextBox
        public string TextBoxText
        {
            get
            {
                return this._textBoxText;
            }
            set
            {
                this._textBoxText = value;
                OnPropertyChanged("TextBoxText");
                // Every assignment, even of the same text, both notifies bindings and broadcasts
                // the new text to Mediator listeners.
                Mediator.Instance.Send("MessageTextBoxUpdated", this._textBoxText);
            }
        }

        public string PasswordText
        {
            get
            {
                return this._passwordText;
            }
            // Unlike the other properties, this raises no OnPropertyChanged; changes reach
            // listeners only through the "PasswordTextUpdated" message.
            private set
            {
                this._passwordText = value;
                Mediator.Instance.Send("PasswordTextUpdated", this._passwordText);
            }
        }
        #endregion TextBox

        public Visibility[] ButtonsVisibility
        {
            get
            {
                return this._buttonsVisibility;
            }
            set
            {
                this._buttonsVisibility = value;
                OnPropertyChanged("ButtonsVisibility");
            }
        }

        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Asked on each Confirm: true keeps the window open, false closes it.
        /// </summary>
        private Func<bool> continueLoop;

        public MessageWindowViewModel(Func<bool> continueLoop, string title)
        {
            this.continueLoop = continueLoop;

            this.Title = title;
            this.IsButtonFocused = new bool[2];
            this.ButtonsVisibility = new Visibility[2];

            Mediator.Instance.Register("MessageLabelTextUpdated", (message) =>
            {
                this.OnMessageLabelTextUpdated(message);
            });

            Mediator.Instance.Register("MessageCallDefine", (parameter) =>
            {
                // Convert.ToInt16 throws on a payload that is not numeric or exceeds the short
                // range; a payload of "4" gives style 4 and shows the text box.
                Define(Convert.ToInt16(parameter));
            });

            ActivateWindowCommand = new DelegateCommand((parameter) =>
            {
                OnActivate(parameter);
            }, null);

            ConfirmButtonPressedCommand = new DelegateCommand((parameter) =>
            {
                OnConfirmButtonPressed(parameter);
            }, null);

            CancelButtonPressedCommand = new DelegateCommand((parameter) =>
            {
                OnCancelButtonPressed(parameter);
            }, null);
        }

        private void OnMessageLabelTextUpdated(object message)
        {
            // A null message throws here, because ToString is called on it.
            this.MessageLabelText = message.ToString();
        }

        private void OnActivate(object parameter)
        {
            Window window = parameter as Window;

            if (this.TextBoxVisibility == Visibility.Visible)
            {
                this.IsTextBoxFocused = true;
            }
            else
            {
                // Element write, then clone: the new array makes the setter notify bindings.
                this.IsButtonFocused[1] = true;
                this.IsButtonFocused = (bool[])this.IsButtonFocused.Clone();
            }

            var interopHelper = new System.Windows.Interop.WindowInteropHelper(window);
        }

        public void Define(short Style)
        {
            // Define never restores button visibility, so a button hidden by an earlier style 1
            // stays hidden. Styles 2 and 3 change nothing beyond this reset, and any other
            // unlisted value leaves the text box Hidden.
            MyReply = 0;

            TextBoxVisibility = Visibility.Hidden;
            
            if (Style == 1)
            {
                ButtonsVisibility[0] = Visibility.Hidden;
                ButtonsVisibility = (Visibility[])ButtonsVisibility.Clone();
            }
            else if (Style == 2 || Style == 3)
            {
            }
            else if (Style == 4)
            {
                TextBoxVisibility = Visibility.Visible;
            }
            else if (Style == 100)
            {
                // Collapsed also gives up the text box's layout space, whereas Hidden keeps it.
                TextBoxVisibility = Visibility.Collapsed;
            }
        }

        private void OnConfirmButtonPressed(object parameter)
        {
            Window window = parameter as Window;

            MyReply = 1;
            // The reply is set before the callback runs, so the callback can read MyReply as 1.
            if (!continueLoop())
            {
                window.Close();
            }
        }

        private void OnCancelButtonPressed(object parameter)
        {
            Window window = parameter as Window;

            MyReply = 0;
            window.Close();
        }
    }
}
