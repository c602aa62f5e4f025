/*
 * Represents one selectable tool and writes its selection state into the machining parameters of
 * the selected works. On construction it fixes the tool's index, universal flag and cutting
 * diameter, and decides whether the tool can be toggled. When the selection changes, it asks the
 * mediator for the selected works. It then sets every parameter that GetToolWorkParameters maps to
 * this tool to 1 or 0 on each work. Finally it posts a message so the tool view models are
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;

namespace DentalCAM.ViewModels
{
  public class ToolViewModel : ViewModelBase
  {
    private string _toolName;
    private bool? _isToolSelected;
    private bool _isToolEnabled;

    #region Properties

    public string ToolName
    {
      get => _toolName;
      set { _toolName = value; OnPropertyChanged(); }
    }

    public bool? IsToolSelected
    {
      get => _isToolSelected;
      set { _isToolSelected = value; OnPropertyChanged(); }
    }

    public bool IsToolEnabled
    {
      get => _isToolEnabled;
      set { _isToolEnabled = value; OnPropertyChanged(); }
    }

    public int ToolIndex { get; private set; }

    public bool IsUniversalTool { get; private set; }

    public int CuttingDiameter { get; private set; }

    #endregion Properties

    #region Commands

    public DelegateCommand ToolSelectionChangedCommand { get; private set; }

    #endregion Commands

    public ToolViewModel(string name, bool? isSelected, bool isEnabled, bool isUniversal, int toolIndex)
    {
      ToolName = name;
      IsToolSelected = isSelected;
      // Any tool whose name contains "G120" is disabled, whatever isEnabled says.
      IsToolEnabled = !name.Contains("G120") && isEnabled;
      IsUniversalTool = isUniversal;
      ToolIndex = toolIndex;
      // The diameter is read once here and is not refreshed later.
      CuttingDiameter = Tools.GetCuttingDiameter(toolIndex);
      ToolSelectionChangedCommand = new DelegateCommand(parameter => { OnToolSelectionChanged(); });
    }

    void OnToolSelectionChanged()
    {
      // The mediator reply is cast to List<Work>, so the handler registered for this message must
      // return that type.
      var works = (List<Work>)Mediator.Instance.Send("GetSelectedWorks", null);
      short materialIndex = Material.GetMaterialIndex(Nesting.GetMaterialID(-1), -1);

      // An undetermined (null) selection counts as not selected and writes 0.
      byte isToolSelected = Convert.ToByte(IsToolSelected.GetValueOrDefault());

      foreach (var work in works)
      {
        UpdateWorkToolsParameters(work, isToolSelected, materialIndex);
      }

      Mediator.Instance.Send("PropertiesUpdateToolViewModels", null);
    }

    /// <summary>
    /// Collects parameter addresses from the tool's capabilities in a fixed order. A
    /// diameter-dependent capability whose diameter is not one of the listed values adds nothing,
    /// while basal surfaces, cavities, inlays and veneers are added at any diameter. Example: with
    /// drilling and attachments enabled and a diameter of 1200, the result is
    /// DrillingSurfacesTool_1_2mm followed by AttachmentSurfacesTool_1_2mm.
    /// </summary>
    public static List<short> GetToolWorkParameters(string toolName, int toolIndex)
    {
      List<short> parameters = new List<short>();

      // A case-sensitive substring test on the name, independent of the index-based capability
      // checks below.
      if (toolName.IndexOf("P250-F1") != -1)
      {
        parameters.Add(ParameterAddresses.WorkConstants.Roughing_Tool_2_5mm);
      }

      if (Tools.IsOcclusalSurfacesEnabled(toolIndex))
      {
        if (Tools.GetCuttingDiameter(toolIndex) == 300)
        {
          parameters.Add(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_3mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 600)
        {
          parameters.Add(ParameterAddresses.WorkConstants.OcclusalSurfacesTool_0_6mm);
        }
      }

      if (Tools.IsBasalSurfacesEnabled(toolIndex))
      {
        parameters.Add(ParameterAddresses.WorkConstants.BasalSurfacesTool_0_6mm);
      }

      if (Tools.IsCavitiesEnabled(toolIndex))
      {
        parameters.Add(ParameterAddresses.WorkConstants.CavitiesTool_0_6mm);
      }

      if (Tools.IsInlaysOnlaysEnabled(toolIndex))
      {
        parameters.Add(ParameterAddresses.WorkConstants.InlaysTool_0_6mm);
      }

      if (Tools.IsVeneerEnabled(toolIndex))
      {
        parameters.Add(ParameterAddresses.WorkConstants.VeneersTool_0_6mm);
      }

      if (Tools.IsDrillingsEnabled(toolIndex))
      {
        if (Tools.GetCuttingDiameter(toolIndex) == 1500)
        {
          parameters.Add(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_5mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 1200)
        {
          parameters.Add(ParameterAddresses.WorkConstants.DrillingSurfacesTool_1_2mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 600)
        {
          parameters.Add(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_6mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 500)
        {
          parameters.Add(ParameterAddresses.WorkConstants.DrillingSurfacesTool_0_5mm);
        }
      }

      if (Tools.IsAttachmentsEnabled(toolIndex))
      {
        if (Tools.GetCuttingDiameter(toolIndex) == 1200)
        {
          parameters.Add(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_1_2mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 600)
        {
          parameters.Add(ParameterAddresses.WorkConstants.AttachmentSurfacesTool_0_6mm);
        }
      }

      if (Tools.IsCClampEnabled(toolIndex))
      {
        if (Tools.GetCuttingDiameter(toolIndex) == 300)
        {
          parameters.Add(ParameterAddresses.WorkConstants.CClampTool_0_3mm);
        }
        else if (Tools.GetCuttingDiameter(toolIndex) == 600)
        {
          parameters.Add(ParameterAddresses.WorkConstants.CClampTool_0_6mm);
        }
      }

      return parameters;
    }

    public void UpdateWorkToolsParameters(Work work, byte isToolSelected, short materialIndex)
    {
      // The address list is rebuilt from the name and index on every call, and each entry receives
      // the same selected value.
      List<short> parameters = GetToolWorkParameters(ToolName, ToolIndex);

      foreach (var parameter in parameters)
      {
        work.SetParameter(parameter, isToolSelected);
      }
    }
  }
}
