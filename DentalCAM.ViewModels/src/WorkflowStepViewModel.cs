/*
 * Holds the display data of one workflow step. Name, description and help text can be set directly
 * or through resource keys. Texts set through keys are translated with Tx and can be translated
 * again later by RefreshLocalizedStrings.
 */
using MaterialDesignThemes.Wpf;
using System;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels
{
  public class WorkflowStepViewModel : ViewModelBase
  {
    #region Backing fields

    private int _kind;
    private string _name;
    private string _description;
    private string _helpText;
    private string _nameKey;
    private string _descriptionKey;
    private string _helpTextKey;
    private PackIconKind _iconKind;
    private Uri _svgUri;
    private string _helpTopic;
    private bool _isTransitionAutomatic;
    private bool _isEnabled;

    #endregion

    #region Properties

    public int Kind
    {
      get => _kind;
      set { _kind = value; OnPropertyChanged(); }
    }

    public string Name
    {
      get => _name;
      set { _name = value; OnPropertyChanged(); }
    }

    public string Description
    {
      get => _description;
      set { _description = value; OnPropertyChanged(); }
    }

    public string HelpText
    {
      get => _helpText;
      set
      {
        _helpText = value;
        OnPropertyChanged();
        // IsHelpButtonVisible is derived from HelpText, so its change is raised here too; a null,
        // empty or whitespace text hides the button.
        OnPropertyChanged(nameof(IsHelpButtonVisible));
      }
    }

    public bool IsHelpButtonVisible => !string.IsNullOrWhiteSpace(HelpText);

    // Resource keys

    public string NameKey
    {
      get => _nameKey;
      // Setting a key translates it at once. A null key is stored but leaves Name unchanged, and
      // setting the key itself raises no change notification.
      set
      {
        _nameKey = value;
        if (_nameKey != null)
          Name = Tx.T(_nameKey);
      }
    }

    public string DescriptionKey
    {
      get => _descriptionKey;
      set
      {
        _descriptionKey = value;
        if (_descriptionKey != null)
          Description = Tx.T(_descriptionKey);
      }
    }

    public string HelpTextKey
    {
      get => _helpTextKey;
      set
      {
        _helpTextKey = value;
        if (_helpTextKey != null)
          HelpText = Tx.T(_helpTextKey);
      }
    }

    /// <summary>
    /// Reads each text again from its stored key, for example after a language switch; texts set
    /// without a key stay as they are.
    /// </summary>
    public void RefreshLocalizedStrings()
    {
      if (_nameKey != null) Name = Tx.T(_nameKey);
      if (_descriptionKey != null) Description = Tx.T(_descriptionKey);
      if (_helpTextKey != null) HelpText = Tx.T(_helpTextKey);
    }

    // Other attributes

    public PackIconKind IconKind
    {
      get => _iconKind;
      set { _iconKind = value; OnPropertyChanged(); }
    }

    public Uri SvgUri
    {
      get => _svgUri;
      set { _svgUri = value; OnPropertyChanged(); }
    }

    public string HelpTopic
    {
      get => _helpTopic;
      set
      {
        // Unlike the other setters, this one raises no notification when the value is unchanged.
        if (_helpTopic == value)
          return;

        _helpTopic = value;
        OnPropertyChanged();
      }
    }

    public bool IsTransitionAutomatic
    {
      get => _isTransitionAutomatic;
      set { _isTransitionAutomatic = value; OnPropertyChanged(); }
    }

    public bool IsEnabled
    {
      get => _isEnabled;
      set { _isEnabled = value; OnPropertyChanged(); }
    }

    #endregion
  }
}
