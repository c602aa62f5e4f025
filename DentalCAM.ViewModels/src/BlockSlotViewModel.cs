using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using DentalCAM.ViewModels.Module;
using static DentalCAM.ViewModels.Module.Blank;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using DentalCAM.Utils;
using System.Drawing;
using Unclassified.TxLib;
using GlobalV = DentalCAM.ViewModels.Module.GlobalV;

namespace DentalCAM.ViewModels
{
    /// <summary>
    /// Represents one possible slot for placing a block onto the holder.
    /// </summary>
    public class BlockSlotViewModel : ViewModelBase
    {
        private List<STLFileViewModel> _stls;
        private Shape _blockShape;
        private int _position;
        private bool _hasEnoughSpace;
        private bool _isAvailable;
        private string _imagePath;

        private bool _isDropStlAllowed;
        private bool _isStlDraggedOver;

        public int BlockId { get; protected set; } = -1;
        
        /// <summary>
        /// Command to create a block on this block slot.
        /// </summary>
        public DelegateCommand CreateBlockCommand { get; protected set; }

        /// <summary>
        /// Command to clear the stls that are assigned 
        /// </summary>
        public DelegateCommand ClearStlsCommand { get; protected set; }

        /// <summary>
        /// Command to delete a block and all stl files attached to it from this 
        /// block slot.
        /// </summary>
        public DelegateCommand DeleteBlockCommand { get; protected set; }

        public DelegateCommand BlockPanelDragEnterCommand { get; protected set; }

        public DelegateCommand BlockPanelDragLeaveCommand { get; protected set; }

        public DelegateCommand BlockPanelDropCommand { get; protected set; }

        /// <summary>
        /// The List of stl files assigned to this block slot.
        /// </summary>
        public List<STLFileViewModel> Stls
        {
            get { return _stls; }
            set
            {
                _stls = value;
                OnPropertyChanged("Stls");
                OnStlsChanged();
                OnPropertyChanged("ContainsStls");
            }
        }

        /// <summary>
        /// True if stls are assigned, otherwise false.
        /// </summary>
        public bool ContainsStls
        {
            get { return Stls.Any(); }
        }

        /// <summary>
        /// True if exactly one stl is assigned, otherwise false.
        /// </summary>
        public bool ContainsExactlyOneStl
        {
            get { return Stls.Count == 1; }
        }

        /// <summary>
        /// True if more than one stl file is assigned, otherwise false.
        /// </summary>
        public bool ContainsMoreThanOneStl
        {
            get { return Stls.Count > 1; }
        }

        /// <summary>
        /// The names of the stls that are assigned, concatenated with a new line in between.
        /// </summary>
        public string StlNames
        {
            get
            {
                return Stls == null
                    ? string.Empty
                    : string.Join("\n", Stls.Select(stl => stl.STLName));
            }
        }

        public string FullSTLNames
        {
            get
            {
                return Stls == null
                    ? string.Empty
                    : string.Join("\n", Stls.Select(stl => stl.FullSTLName));
            }
        }

        /// <summary>
        /// Indicates how many stl files are assigned.
        /// </summary>
        public string StlCountText
        {
            get { return Language.GEx("BlankTab.Block.StlCount", Stls.Count.ToString()); }
        }

        /// <summary>
        /// Shape of the block.
        /// </summary>
        public Shape BlockShape
        {
            get { return _blockShape; }
            set
            {
                _blockShape = value;
                OnPropertyChanged("BlockShape");
                OnBlockShapeChanged();
            }
        }

        /// <summary>
        /// True if a block is added, otherwise false.
        /// </summary>
        public bool ContainsBlock
        {
            get { return BlockShape != null; }
        }

        /// <summary>
        /// The current position of the block in the holder.
        /// </summary>
        public int Position
        {
            get { return _position; }
            set
            {
                _position = value;

                Shape shape = this.BlockShape;

                if (shape != null)
                {
                    shape.BlockPosition = (short)value;
                }

                OnPropertyChanged("Position");
                OnPropertyChanged("PositionText");

            }
        }

        public bool IsOnLeftSide
        {
            get { return this.BlockPositionIndex <= 3; }
        }

        /// <summary>
        /// The current position of the block in the holder.
        /// </summary>
        public string PositionText
        {
            get { return Language.GEx("BlankTab.Block.Position", Position.ToString()); }
        }

        /// <summary>
        /// True if the holder contains enough space for this block.
        /// </summary>
        public bool HasEnoughSpace
        {
            get { return _hasEnoughSpace; }
            set
            {
                _hasEnoughSpace = value;
                OnPropertyChanged("HasEnoughSpace");
                OnPropertyChanged("IsNotEnoughSpaceMessageVisible");
                OnPropertyChanged("IsCreateBlockButtonVisible");
            }
        }

        /// <summary>
        /// True if the position is available to place a block on.
        /// </summary>
        public bool IsAvailable
        {
            get { return _isAvailable; }
            set
            {
                _isAvailable = value;
                OnPropertyChanged("IsAvailable");
            }
        }

        /// <summary>
        /// Retrieves the image path for the current block.
        /// </summary>
        public string ImagePath
        {
            get => _imagePath;
            set
            {
                _imagePath = value;
                OnPropertyChanged("ImagePath");
            }
        }

        /// <summary>
        /// The blocks size derived from the block shape.
        /// </summary>
        public string BlockSize
        {
            get { return BlockShape?.Diameter.ToString() ?? string.Empty; }
        }

        /// <summary>
        /// The blocks material derived from the block shape.
        /// </summary>
        public string BlockMaterial
        {
            get { return BlockShape == null ? string.Empty : Material.GetMaterialName(BlockShape.MaterialID); }
        }

        /// <summary>
        /// True if there is no block in this slot and the holder has enough space.
        /// </summary>
        public bool IsCreateBlockButtonVisible
        {
            get { return !ContainsBlock && HasEnoughSpace; }
        }

        /// <summary>
        /// True if the holder does not contain enough space for this block.
        /// </summary>
        public bool IsNotEnoughSpaceMessageVisible
        {
            get { return !HasEnoughSpace; }
        }

        /// <summary>
        /// True if an stl can be dropped onto this block.
        /// </summary>
        public bool IsDropStlAllowed
        {
            get { return _isDropStlAllowed; }
            protected set
            {
                _isDropStlAllowed = value;
                OnPropertyChanged("IsDropStlAllowed");
                OnPropertyChanged("IsBlockPanelHighlitForDrop");
            }
        }

        /// <summary>
        /// True if an stl is dragged over the block panel.
        /// </summary>
        public bool IsStlDraggedOverBlockPanel
        {
            get { return _isStlDraggedOver; }
            set
            {
                _isStlDraggedOver = value;
                OnPropertyChanged("IsStlDraggedOverBlockPanel");
                OnPropertyChanged("IsBlockPanelHighlitForDrop");
            }
        }

        /// <summary>
        /// True if an stl is dragged over a valid target.
        /// </summary>
        public bool IsBlockPanelHighlitForDrop
        {
            get { return IsStlDraggedOverBlockPanel && IsDropStlAllowed; }
        }

        public int BlockPositionIndex { get; set; }

        public BlockSlotViewModel()
        {
            // Commands.
            this.BlockPanelDragEnterCommand = new DelegateCommand(args => this.BlockPanelOnDragEnter(args as DragEventArgs));
            this.BlockPanelDragLeaveCommand = new DelegateCommand(args => this.BlockPanelOnDragLeave(args as DragEventArgs));
            this.BlockPanelDropCommand = new DelegateCommand(args => this.BlockPanelOnDrop(args as DragEventArgs));

            this.ClearStlsCommand = new DelegateCommand(_ => this.UnassignStls(true));
            this.CreateBlockCommand = new DelegateCommand(_ => this.CreateBlock());

            this.DeleteBlockCommand = new DelegateCommand(_ => this.DeleteBlock(true));

            Mediator.Instance.Register("UnassignBlockStls", (parameter) => this.UnassignStls((bool)parameter));

            // Initialization.
            this.Stls = new List<STLFileViewModel>();
            this.HasEnoughSpace = true;
        }

        protected void OnBlockShapeChanged()
        {
            OnPropertyChanged("ContainsBlock");
            OnPropertyChanged("BlockSize");
            OnPropertyChanged("BlockMaterial");
            OnPropertyChanged("IsCreateBlockButtonVisible");
        }

        protected void OnStlsChanged()
        {
            UpdateBlockImage();

            OnPropertyChanged("ContainsStls");
            OnPropertyChanged("ContainsExactlyOneStl");
            OnPropertyChanged("ContainsMoreThanOneStl");
            OnPropertyChanged("StlNames");
            OnPropertyChanged("FullSTLNames");
            OnPropertyChanged("StlCountText");
        }

        /// <summary>
        /// Marks this place at the block holder as a valid drop target for an stl.
        /// Returns true if the stl can be dropped, otherwise false.
        /// </summary>
        public bool TryAllowStlDrop()
        {
            return ContainsBlock ? (IsDropStlAllowed = true) : false;
        }

        /// <summary>
        /// Forbids the dropping of stl onto this place.
        /// </summary>
        public void DisallowStlDrop()
        {
            IsDropStlAllowed = false;
        }

        protected void BlockPanelOnDragEnter(DragEventArgs e)
        {
            if (IsDropStlAllowed && e.Data.GetDataPresent(typeof(STLFileViewModel)))
                IsStlDraggedOverBlockPanel = true;
        }

        protected void BlockPanelOnDragLeave(DragEventArgs e)
        {
            if (IsDropStlAllowed && e.Data.GetDataPresent(typeof(STLFileViewModel)))
                IsStlDraggedOverBlockPanel = false;
        }

        protected void BlockPanelOnDrop(DragEventArgs e)
        {
            if (IsDropStlAllowed && e.Data.GetDataPresent(typeof(STLFileViewModel)))
            {
                var stl = e.Data.GetData(typeof(STLFileViewModel)) as STLFileViewModel;
                AssignStl(stl);

                IsStlDraggedOverBlockPanel = false;
                e.Handled = true;
            }
        }

        public void AssignStl(STLFileViewModel stl)
        {
            stl.iP[(int)(WorkConstants.ReferencePoint)] = Position;
            stl.iP[(int)(WorkConstants.BlockPosition)] = Position;
            
            Stls.Add(stl);
            Stls = new List<STLFileViewModel>(Stls);

            Minidiator.Send("BlockWorkflowBlankTabViewModel.RemoveUnassignedStl", stl);
            Minidiator.Send("BlockSlotViewModel.OnStlAssigned");
            Minidiator.Send("BlankTabViewModel.SetSelectedHolderType", CAMMaterialHolderType.BlockHolder);
        }

        /// <summary>
        /// Removes all stls from the block. Moves them to the vm of the block workflow.
        /// </summary>
        public void UnassignStls(bool returnMeshes)
        {
            if (returnMeshes)
            {
                foreach (var stl in Stls)
                {
                    stl.iP[(int)WorkConstants.ReferencePoint] = 0;
                    stl.iP[(int)WorkConstants.BlockPosition] = 0;
                }

                Minidiator.Send("BlockWorkflowBlankTabViewModel.AddUnassignedStls", Stls);
            }
            
            Stls = new List<STLFileViewModel>();
            Minidiator.Send("BlockSlotViewModel.OnStlUnassigned");
        }

        public void DeleteBlock(bool showDialog = false, bool returnMeshes = true)
        {          
            if(showDialog)
            {
                string outparam = null;
                var result = MessageWindowLogic.OpenDialog(Language.GEx("BlankTab.Block.DeleteBlockDialog.Content", Position.ToString()), 1, ref outparam, true, Tx.T("BlankTab.Block.DeleteBlockDialog.Title"), -1, Tx.T("BlankTab.Block.DeleteBlockDialog.Button"));

                if (result == 0)
                {
                    return;
                }
            }

            UnassignStls(returnMeshes);

            int tempIndex = this.BlockShape?.BlockPosition ?? 0;
            this.BlockShape = null;

            var filePath = BlockPreviewModule.Instance.GetBlockMeshFilePath(tempIndex);
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            Minidiator.Send("BlockSlotViewModel.OnBlockDeleted");
        }

        public void RegenerateBlock()
        {
            float zShift = Material.GetMaterialZShift(BlockShape.MaterialID, BlockShape.BlankHeight);
            tdFe[] vertices = null;
            tdFe[] colors = null;

            BlockId = BlockPreviewModule.Instance.GetFreeBlockID();

            Material.GenerateBlock(BlockPreviewModule.BlockDir, BlockShape.BlankID, BlockShape.BlankHeight, zShift, ref vertices, ref colors, BlockId, this.Position);
            BlockPreviewModule.Instance.UpdateBackgroundColor(Color.Transparent);

            ImagePath = BlockPreviewModule.Instance.GenerateBlockPreview(this);
        }

        public void CreateBlock()
        {
            object[] parameters = new object[] { true, this.BlockPositionIndex };

            Mediator.Instance.Send("NewBlankCallDefine", parameters);
            NewBlankWindowParameters retVal = default;

            if (NewBlankWindowLogic.OpenDialog(NewWindowType.NewBlankInBlockHolder, out retVal))
            {
                CreateBlockShape(retVal.materialID, retVal.blankID, retVal.blankHeight, retVal.diameter, retVal.scalingFactors,
                               retVal.color, retVal.numberOfLayers, retVal.layers);

                if (BlockShape == null)
                    return;

                Minidiator.Send("BlockSlotViewModel.OnBlockCreated");

                float zShift = Material.GetMaterialZShift(BlockShape.MaterialID, BlockShape.BlankHeight);
                tdFe[] vertices = null;
                tdFe[] colors = null;

                BlockId = BlockPreviewModule.Instance.GetFreeBlockID();

                Material.GenerateBlock(BlockPreviewModule.BlockDir, BlockShape.BlankID, BlockShape.BlankHeight, zShift, ref vertices, ref colors, BlockId, this.Position);
                BlockPreviewModule.Instance.UpdateBackgroundColor(Color.Transparent);

                ImagePath = BlockPreviewModule.Instance.GenerateBlockPreview(this);
            }
        }

        private void CreateBlockShape(in int materialID, 
                                      in int blankID, 
                                      in float blankHeight,
                                      in string diameter, 
                                      in string[] scalingFactors, 
                                      in string color, 
                                      in short numberOfLayers, 
                                      in List<string> layers)
        {
            if (!Convert.ToBoolean(Mediator.Instance.Send("NewBlankCallCheckMultilayerCorrectness")))
                return;

            var newIdentLayers = new List<float>();

            foreach (string s in layers)
            {
                newIdentLayers.Add((Convert.ToSingle(s) / 100));
            }

            this.BlockShape = new Shape
            {
                MaterialID = materialID,
                BlankID = (short)blankID,
                BlankName = diameter,
                BlankHeight = blankHeight,
                Diameter = diameter,
                IsMultiScaling = Convert.ToByte(GlobalV.S[(int)Module.ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1,
                Color = color,
                NumberOfColoredLayers = numberOfLayers,
                Scalings = new List<float>() { Convert.ToSingle(scalingFactors[0]), Convert.ToSingle(scalingFactors[1]), Convert.ToSingle(scalingFactors[2]) },
                ScalingsDef = new List<float>() { Convert.ToSingle(scalingFactors[0]), Convert.ToSingle(scalingFactors[1]), Convert.ToSingle(scalingFactors[2]) },
                Layers = newIdentLayers,
                BlockPosition = (short)this.Position
            };
        }

        protected void UpdateBlockImage()
        {
            ImagePath = BlockPreviewModule.Instance?.GenerateBlockPreview(this);

            if (BlockPreviewModule.Instance?.RemainingBlockSpace < 0)
            {
                OnTooManyStlsAssigned();
            }
        }

        protected void OnTooManyStlsAssigned()
        {
        }
    }
}
