/*
 * Creates a new user-defined material by copying an existing one and storing it in a JSON file in
 * the user data folder. Mediator messages fill in the form, group, colour and source material ID,
 * and the bound properties supply the name, manufacturer and blank height. When the save command
 * runs, the stored file is loaded, or an empty container is started if it does not exist. The
 * material with the last received ID is cloned, overwritten with this tab's values, registered,
 * announced with "NewBlankTabMaterialAdded", appended, and the whole container is written back.
 */
using System;
using System.Collections.Generic;
using DentalCAM.ViewModels.Module;
using DentalCAM.Utils;
using Force.DeepCloner;

using static DentalCAM.ViewModels.Module.Material;

namespace DentalCAM.ViewModels
{
    public class CopyBlankTabViewModel : ViewModelBase
    {
        public string _materialForm;
        public string _materialGroup;
        public string _materialName;
        public string _materialManufacturer;        
        public float _blankHeight;
        public string _materialColor;
        private List<MultilayerInstanceViewModel> _multilayerList;

        /// <summary>
        /// Set only by the "MaterialIDUpdated" message and 0 until one arrives, so that message
        /// must come before a save for the intended material to be copied.
        /// </summary>
        private int _materialID;

        public string MaterialForm
        {
            get { return _materialForm; }
            set
            {
                _materialForm = value;
                OnPropertyChanged("MaterialForm");
            }
        }

        public string MaterialGroup
        {
            get { return _materialGroup; }
            set
            {
                _materialGroup = value;
                OnPropertyChanged("MaterialGroup");
            }
        }

        public string MaterialName
        {
            get { return _materialName; }
            set
            {
                _materialName = value;
                OnPropertyChanged("MaterialName");
            }
        }

        public string MaterialManufacturer
        {
            get { return _materialManufacturer; }
            set
            {
                _materialManufacturer = value;
                OnPropertyChanged("MaterialManufacturer");
            }
        }
       
        public float BlankHeight
        {
            get { return _blankHeight; }
            set
            {
                _blankHeight = value;
                OnPropertyChanged("BlankHeight");
            }
        }

        public string MaterialColor
        {
            get { return _materialColor; }
            set
            {
                _materialColor = value;
                OnPropertyChanged("MaterialColor");
            }
        }
        
        public List<MultilayerInstanceViewModel> MultilayerList
        {
            get { return _multilayerList; }
            set
            {
                _multilayerList = value;
                OnPropertyChanged("MultilayerList");
            }
        }

        public DelegateCommand SaveMaterialButtonPressedCommand { get; private set; }

        public CopyBlankTabViewModel()
        {
            // Each handler returns the value it assigned, which is what the Func<object, object>
            // signature needs. Convert.ToInt32 accepts a boxed number or a numeric string, and
            // turns null into 0.
            Mediator.Instance.Register("MaterialFormUpdated", new Func<object, object>(parameter => MaterialForm = parameter.ToString()));
            Mediator.Instance.Register("MaterialGroupUpdated", new Func<object, object>(parameter => MaterialGroup = parameter.ToString()));
            Mediator.Instance.Register("MaterialIDUpdated", new Func<object, object>(parameter => _materialID = Convert.ToInt32(parameter)));
            Mediator.Instance.Register("ColorUpdated", new Func<object, object>(parameter => MaterialColor = parameter.ToString()));

            SaveMaterialButtonPressedCommand = new DelegateCommand(parameter => OnSaveMaterialButtonPressed());
        }

        private void OnSaveMaterialButtonPressed()
        {
            NewMaterialData[] materialsData;
            List<BlockSizes> blockSizesData;
            DataContainer dataContainer;
            // Existing materials and block sizes are loaded so they are written back together with
            // the new entry; only the materials array changes.
            if (System.IO.File.Exists(ApplicationInfo.UserDataPath + "\\User-defined_materials.json"))
            {
                var jsonFileText = IOStreamHelper.ReadAllText(ApplicationInfo.UserDataPath + "\\User-defined_materials.json");
                dataContainer = Newtonsoft.Json.JsonConvert.DeserializeObject<DataContainer>(jsonFileText, new CustomDataConverter());
                materialsData = dataContainer.materials;
                blockSizesData = dataContainer.blockSizes;
            }
            else
            {
                materialsData = new NewMaterialData[0];
                blockSizesData = new List<BlockSizes>();
                dataContainer = new DataContainer();
            }

            // A copy of the template is changed below, so the source material keeps its name and
            // colours.
            NewMaterialData materialDataTemplate = GetMaterialByID(_materialID).DeepClone();

            UpdateMaterialParameters(materialDataTemplate);

            // The array grows by one slot, which is filled after registration, so three stored
            // materials become four with the copy at index 3.
            Array.Resize(ref materialsData, materialsData.Length + 1);
            AddMaterial(materialDataTemplate);
            Mediator.Instance.Send("NewBlankTabMaterialAdded", materialDataTemplate);

            materialsData[materialsData.Length - 1] = materialDataTemplate;

            dataContainer.materials = materialsData;
            dataContainer.blockSizes = blockSizesData;

            // The file is fully rewritten each time, not appended to.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(dataContainer, Newtonsoft.Json.Formatting.Indented);
            IOStreamHelper.WriteAllText(ApplicationInfo.GetUserDataPath() + "\\User-defined_materials.json", json);
        }
        
        private void UpdateMaterialParameters(NewMaterialData material)
        {
            // The name is always replaced, while the template's manufacturer is kept when the
            // entered one is empty or whitespace.
            material.name = MaterialName;
            if (!string.IsNullOrWhiteSpace(MaterialManufacturer))
            {
                material.materialManufacturer = MaterialManufacturer;
            }
            // Flags the copy as user-defined in its parameter array.
            material.MS.P[(int)ParameterAddresses.HK.Set.MS.IsUserDefined] = 1;
            // A fresh code keeps the copy from sharing the source material's code.
            material.camMaterialCode = GetFreeUserDefinedMaterialID();
            // The template's list and colours are dropped, leaving exactly one colour with one
            // disc and no blocks or prefabs.
            material.oeMs = new List<string>();
            material.materialColours = new List<Color>
            {
                new Color
                {
                    Name = MaterialColor, Blocks = new List<Block>(), Discs = new List<Disc>
                    {
                        new Disc
                        {
                            // The height is stored times 1000 and rounded to an int, so 18.5 gives
                            // the name "18.5 mm" (the decimal mark follows the current culture)
                            // and Height 18500.
                            Name = BlankHeight.ToString() + " mm", Height = Convert.ToInt32(Convert.ToSingle(BlankHeight) * 1000), MaterialLayers = new List<Layers>()
                        }
                    },
                    Prefabs = new List<Prefab>()
                }
            };
        }
    }
}
