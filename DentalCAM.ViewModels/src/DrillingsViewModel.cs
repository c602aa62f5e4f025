/*
 * Holds the display state for one drilling: an ID, its label text, visibility, selection and a
 * delete toggle. Pressing the delete button flips an internal flag between 0 and 1 and mirrors it
 * into IsDeleteButtonActivated. It then broadcasts a "DrillingDeleted" message through Mediator
 * with the drilling number taken from the command parameter.
 */
using System;
using System.Windows;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
	public class DrillingsViewModel : ViewModelBase
	{
		public DelegateCommand DeleteDrillingsButtonPressedCommand
		{
			get;
			private set;
		}

		private short CNr;

		private byte mDel;

		private short _ID;

		public short ID
		{
			get
			{
				return this._ID;
			}
			set
			{
				this._ID = value;
				base.OnPropertyChanged("ID");
			}
		}

		private string _IDText;

		public string IDText
		{
			get
			{
				return this._IDText;
			}
			set
			{
				this._IDText = value;
				base.OnPropertyChanged("IDText");
			}
		}

		private Visibility _isDrillingVisibile;

		public Visibility IsDrillingVisible
		{
			get
			{
				return this._isDrillingVisibile;
			}
			set
			{
				this._isDrillingVisibile = value;
				base.OnPropertyChanged("IsDrillingVisible");
			}
		}

		private bool _isDrillingSelected;

		public bool IsDrillingSelected
		{
			get
			{
				return this._isDrillingSelected;
			}
			set
			{
				this._isDrillingSelected = value;
				base.OnPropertyChanged("IsDrillingSelected");
			}
		}

		private bool _isDeleteButtonActivated;

		public bool IsDeleteButtonActivated
		{
			get
			{
				return this._isDeleteButtonActivated;
			}
			set
			{
				this._isDeleteButtonActivated = value;
				base.OnPropertyChanged("IsDeleteButtonActivated");
			}
		}

		public DrillingsViewModel()
		{
			// -1 marks an ID that has not been assigned yet; SetNr only overwrites the ID while it
			// still holds this value.
			this.ID = -1;
			this.DeleteDrillingsButtonPressedCommand = new DelegateCommand(delegate(object parameter)
			{
				this.OnDeleteDrillingsButtonPressed(parameter);
			}, null);
		}

		public void Define(short C, short ID3D)
		{
			this.IDText = C.ToString();
			this.CNr = C;
			this.ID = ID3D;
		}

		public void SetNr(short Nr)
		{
			this.IDText = Nr.ToString();
			// Once Define has set a real ID, later SetNr calls change the label text but keep that
			// ID.
			if (this.ID == -1)
			{
				this.ID = Nr;
			}
		}

		public short GetID3D()
		{
			return this.ID;
		}

		public byte IsVisible()
		{
			byte result;
			// Returns 0 while the delete toggle is on (mDel is 1) and 1 otherwise, so a fresh
			// instance reports 1.
			if (this.mDel == 1)
			{
				result = 0;
			}
			else
			{
				result = 1;
			}
			return result;
		}

		private void OnDeleteDrillingsButtonPressed(object parameter)
		{
			// The byte is widened to int before subtracting, so 0 gives |0-1| = 1 and 1 gives
			// |1-1| = 0; the flag alternates on each press.
			this.mDel = (byte)Math.Abs((int)(this.mDel - 1));
			this.IsDeleteButtonActivated = Convert.ToBoolean((int)this.mDel);
			int drillnr = Convert.ToInt32(parameter);
			object[] data = new object[] { drillnr, "DrillingDeleted" };
			Mediator.Instance.Send(data[1].ToString(), data);
		}
	}
}
