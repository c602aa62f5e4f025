/*
 * View model for a single cavity entry, holding its number, display ID and text. Selection and
 * deletion are passed to the STL cavity editor through Mediator messages. Define assigns the
 * number and labels, and pressing delete sets mDel so that IsVisible then reports 0.
 */
using System;
using System.Windows;

namespace DentalCAM.ViewModels
{
	public class CavitiesViewModel : ViewModelBase
	{
		#region fields

		/// <summary>
		/// Set once by Define and sent with the select message.
		/// </summary>
		private short CNr;
		/// <summary>
		/// Becomes 1 once delete is pressed, and is never reset here.
		/// </summary>
		private byte mDel;
		private int _ID;
		private string _IDText;
		private Visibility _cavityVisibility;
		private bool _isCavitySelected;

		#endregion

		#region properties

		#region ID
		public Int32 ID
		{
			get { return _ID; }
			set
			{
				_ID = value;
				OnPropertyChanged("ID");
			}
		}
		#endregion

		#region IDText
		public string IDText
		{
			get { return _IDText; }
			set
			{
				_IDText = value;
				OnPropertyChanged("IDText");
			}
		}
		#endregion

		#region CavityVisibility

		public Visibility CavityVisibility
		{
			get { return _cavityVisibility; }
			set
			{
				_cavityVisibility = value;
				OnPropertyChanged("CavityVisibility");
			}
		}

		#endregion

		#region IsCavitySelected

		public bool IsCavitySelected
		{
			get { return _isCavitySelected; }
			set
			{
				_isCavitySelected = value;
				OnPropertyChanged("IsCavitySelected");
			}
		}

		#endregion

		#endregion

		#region commands

		#region SelectCavityCommand
		public DelegateCommand SelectCavityCommand { get; private set; }
		#endregion

		#region DeleteCavityButtonPressedCommand
		public DelegateCommand DeleteCavityButtonPressedCommand { get; private set; }
		#endregion

		#endregion

		public CavitiesViewModel()
		{
			#region instantiate commands

			#region SelectCavityCommand
			SelectCavityCommand = new DelegateCommand((object parameter) =>
			{
				Utils.Mediator.Instance.Send("STLEditCavitiesCallSelectCavity", CNr);
			});
			#endregion

			#region DeleteCavityButtonPressedCommand
			DeleteCavityButtonPressedCommand = new DelegateCommand((parameter) =>
			{
				OnDeleteCavityButtonPressed(parameter);
			});
			#endregion

			#endregion

			// -1 means not yet defined, which lets the first Define call set ID.
			ID = -1;
		}

		#region methods

		#region Define
		/// <summary>
		/// CNr is set only while it is 0, ID only while it is -1, and IDText on every call. For
		/// example, Define(4) gives CNr 4, ID 4 and IDText "4"; a later Define(7, 2) leaves CNr and
		/// ID at 4 but changes IDText to "2".
		/// </summary>
		public void Define(short C, int id = -1)
		{
			CNr = CNr == 0 ? CNr = (C) : CNr;
			if (ID == -1)
			{
				ID = id == -1 ? C : id;
			}
			IDText = id == -1 ? C.ToString() : id.ToString();
		}
		#endregion

		#region IsVisible
		/// <summary>
		/// Returns 0 after deletion and 1 otherwise.
		/// </summary>
		public byte IsVisible()
		{
			if (mDel == 1)
			{
				return 0;
			}
			return 1;
		}
		#endregion

		#endregion

		#region call callbacks

		#region OnDeleteCavityButtonPressed
		/// <summary>
		/// The delete message carries the command parameter, not CNr.
		/// </summary>
		private void OnDeleteCavityButtonPressed(object parameter)
		{
			mDel = 1;
			Utils.Mediator.Instance.Send("STLEditCavitiesCallDeleteCavity", parameter);
		}
		#endregion

		#endregion
	}
}
