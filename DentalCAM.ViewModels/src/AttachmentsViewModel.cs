/*
 * Holds the bindable state of one attachment entry: its displayed number, an ID that stays -1
 * until one is assigned, visibility and selection flags, and a deletion mark. Define or SetNr fill
 * in the numbers after construction. The delete command toggles the mark and reports the toggle
 * through the Mediator.
 */
using DentalCAM.Utils;
using System;
using System.Windows;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Represents an anchor with its id.
    /// </summary>
    public class AttachmentsViewModel : ViewModelBase
    {
        private short _ID;
        public short ID
        {
            get { return _ID; }
            set
            {
                _ID = value;
                OnPropertyChanged("ID");
            }
        }

        private short CNr;

        private string _IDText;
        public string IDText
        {
            get { return _IDText; }
            set
            {
                _IDText = value;
                OnPropertyChanged("IDText");
            }
        }
        private Visibility _isAttachmentVisible;
        public Visibility IsAttachmentVisible
        {
            get { return _isAttachmentVisible; }
            set
            {
                _isAttachmentVisible = value;
                OnPropertyChanged("IsAttachmentVisible");
            }
        }
        private bool _isAttachmentSelected;
        public bool IsAttachmentSelected
        {
            get { return _isAttachmentSelected; }
            set
            {
                _isAttachmentSelected = value;
                OnPropertyChanged("IsAttachmentSelected");
            }
        }

        private bool _isDeleteButtonActivated;
        public bool IsDeleteButtonActivated
        {
            get { return _isDeleteButtonActivated; }
            set
            {
                _isDeleteButtonActivated = value;
                OnPropertyChanged("IsDeleteButtonActivated");
            }
        }

        private byte mDel;

        public DelegateCommand DeleteAttachmentsButtonPressedCommand
        {
            get;
            private set;
        }
        /// <summary>
        /// ID starts at -1 so that SetNr can tell no ID has been assigned yet.
        /// </summary>
        public AttachmentsViewModel() : base()
        {
            ID = -1;

            DeleteAttachmentsButtonPressedCommand = new DelegateCommand(x => { OnDeleteAttachmentsButtonPressed(x); });
        }

        /// <summary>
        /// Initializes an anchor.
        /// </summary>
        /// <param name="C">Anchor number</param>
        /// <param name="ID3D">Anchor ID</param>
        public void Define(short C, short ID3D = -1)
        {
            IDText = C.ToString();
            CNr = C;
            ID = ID3D;
        }

        /// <summary>
        /// Always updates the displayed number, but copies it into ID only while ID is still -1, so
        /// an ID given to Define survives renumbering; after Define(2, 7), SetNr(5) shows 5 and
        /// keeps ID 7.
        /// </summary>
        public void SetNr(short Nr)
        {
            IDText = Nr.ToString();
            if (ID == -1)
                ID = Nr;
        }

        public short GetID3D()
        {
            return ID;
        }

        /// <summary>
        /// Returns 0 while the entry is marked for deletion and 1 otherwise, as a byte rather than
        /// a bool.
        /// </summary>
        public byte IsVisible()
        {
            if (mDel == 1)
            {
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Toggles the deletion mark of the anchor.
        /// </summary>
        private void OnDeleteAttachmentsButtonPressed(object parameter)
        {
            // Math.Abs(mDel - 1) flips the mark between 0 and 1: 0 becomes 1 and 1 becomes 0.
            mDel = (byte)Math.Abs(mDel - 1);

            IsDeleteButtonActivated = Convert.ToBoolean(mDel);

            // The command parameter is converted to the entry's index, and the whole array (index
            // and message name) is sent under that name, so receivers get both.
            int index = Convert.ToInt32(parameter);
            object[] objectArray = new object[2] { index, "STLEditAttachmentsDeleted" };
            Mediator.Instance.Send(objectArray[1].ToString(), objectArray);
        }
    }
}
