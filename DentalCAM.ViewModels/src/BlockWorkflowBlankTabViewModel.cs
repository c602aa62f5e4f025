/*
 * Holds the state of the block workflow's blank step: a fixed array of block slots, the STL
 * objects not yet placed on any block, and the selected machine type. Other modules reach it only
 * through string-keyed handlers registered on Minidiator in the constructor. They use these
 * handlers to query blocks and to add or remove unassigned STLs, and block slots report block
 * creation, deletion and STL assignment back the same way. Changing the machine type or the
 * Programill flag reruns UpdateBlockAvailablities, which decides which slots are usable and
 * numbers them. Loading a blank first renumbers STL reference points, then has other handlers
 * generate and load the blank, and finally clears the defined blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using static DentalCAM.ViewModels.Module.Blank;
using DentalCAM.ViewModels.Module;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using Font = System.Drawing.Font;
using FontFamily = System.Drawing.FontFamily;
using System.Drawing.Text;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
    public class BlockWorkflowBlankTabViewModel : ViewModelBase
    {
        /// <summary>
        /// InitBlockSlots creates exactly this many slots, and every slot loop below runs over that
        /// array.
        /// </summary>
        public const int MaxBlockCount = 6;

        /// <summary>
        /// Assigned from outside through the public setter; the
        /// BlockWorkflowBlankTabDisposeVisualizer message releases it.
        /// </summary>
        public SimulatorVisualizer BlockViewVisualizer { get; set; }
        
        private float _selectedHeight;

        private bool _isStlBeingDragged;
        public bool IsStlBeingDragged
        {
            get => _isStlBeingDragged;
            set
            {
                _isStlBeingDragged = value;
                OnPropertyChanged(nameof(IsStlBeingDragged));
            }
        }

        private List<STLFileViewModel> _stls;
        /// <summary>
        /// The setter also raises AreAllStlsAssigned. For that reason the add and remove methods
        /// below replace the list with a copy after changing it, because changing the list in place
        /// raises no notification.
        /// </summary>
        public List<STLFileViewModel> UnassignedStls
        {
            get => _stls;
            set
            {
                _stls = value;
                OnPropertyChanged(nameof(UnassignedStls));
                OnPropertyChanged(nameof(AreAllStlsAssigned));
            }
        }

        /// <summary>
        /// Reads UnassignedStls directly, so the list must not be null; the constructor starts it
        /// as an empty list.
        /// </summary>
        public bool AreAllStlsAssigned => !UnassignedStls.Any();

        private string _machineImageSource;
        public string MachineImageSource {
            get => _machineImageSource;
            set {
                _machineImageSource = value;
                OnPropertyChanged(nameof(MachineImageSource));
            }
        }

        private string _machineType;
        public string MachineType
        {
            get => _machineType;
            set
            {
                // The early return matters because a real change deletes every block through
                // OnMachineTypeChanged.
                if (value == _machineType)
                {
                    return;
                }
                    
                _machineType = value;

                // Names over 28 characters are cut to "..." plus their last 25 characters, which
                // gives 28 in total. For example, a 30-character name keeps its characters from
                // index 5 onward. Spaces become non-breaking spaces so the label is not broken at
                // them.
                if (value.Length > 28)
                {
                    DisplayedMachineType = ("..." + (value.Substring(value.Length - 25))).Replace(' ', '\u00A0');
                }
                else
                {
                    DisplayedMachineType = value.Replace(' ', '\u00A0');
                }
                
                OnPropertyChanged(nameof(MachineType));
                OnPropertyChanged(nameof(DisplayedMachineType));
                // Runs after the field is stored, because UpdateBlockAvailablities looks up slot
                // positions with the new MachineType.
                OnMachineTypeChanged();
            }
        }
        
        public string DisplayedMachineType { get; set; }

        private BlockSlotViewModel[] _blocks;
        public BlockSlotViewModel[] BlockSlots
        {
            get => _blocks;
            set
            {
                _blocks = value;
                OnPropertyChanged(nameof(BlockSlots));
                OnPropertyChanged(nameof(CanProceedToNextStep));
            }
        }
        public bool DoBlocksContainStls
        {
            // The ?. check lets this accept a null slot; the result is true as soon as one slot
            // has any STL.
            get => BlockSlots.Any(block => block?.Stls.Any() == true);
        }

        private bool _isAnyBlockProgramill;
        public bool AreAnyBlocksProgramill
        {
            get => _isAnyBlockProgramill;
            set 
            {
                // The early return also ends the loop between this setter and
                // UpdateBlockAvailablities. That method calls UpdateAreAnyBlocksProgramill, which
                // sets this property again, so the availability pass reruns only when the value
                // actually changes.
                if (value == _isAnyBlockProgramill)
                {
                    return;
                }
                _isAnyBlockProgramill = value;
                OnPropertyChanged(nameof(AreAnyBlocksProgramill));
                UpdateBlockAvailablities();
            }
        }
        /// <summary>
        /// Raises no change notification; UpdateDoAnyBlocksHaveRevertedOcclusalSurface recomputes
        /// it and a Minidiator handler reads it on demand.
        /// </summary>
        public bool DoAnyBlocksHaveRevertedOcclusalSurface { get; set; }

        public bool CanProceedToNextStep
        {
            // True only when at least one slot holds a block and every slot that holds a block
            // also holds STLs. For example, (block with STLs, block without STLs) gives false,
            // (block with STLs, empty) gives true, and all slots empty gives false.
            get => BlockSlots.All(block => !block.ContainsBlock || block.ContainsStls) && BlockSlots.Any(block => block.ContainsBlock);
        }
        

        /// <summary>
        /// Skips empty slots, so list positions do not match slot indices when there are gaps.
        /// ToList builds a new list on every read, so changes to the returned list do not reach the
        /// slots.
        /// </summary>
        public List<Shape> BlockShapes => BlockSlots.Select(slot => slot.BlockShape).Where(block => block != null).ToList();
        public List<STLFileViewModel> AssignedStls => BlockSlots.SelectMany(slot => slot.Stls).ToList();

        public DelegateCommand SaveAsNewBlankButtonPressedCommand { get; private set; }
        public DelegateCommand DeleteBlockButtonPressedCommand { get; private set; }
        public DelegateCommand LoadBlankButtonPressedCommand { get; private set; }

        public DelegateCommand WindowContentRenderedCommand { get; private set; }
        public BlockWorkflowBlankTabViewModel()
        {
            // These handlers are the entry points other modules use. GetBlockSlotByIndex indexes
            // the raw array, so its parameter must be between 0 and MaxBlockCount - 1.
            Minidiator.Register("BlockWorkflowGetNumberOfBlocks", parameter => BlockShapes.Count);
            Minidiator.Register("BlockWorkflowGetBlocks", parameter => BlockShapes);
            Minidiator.Register("BlockWorkflowGetBlockSlotByIndex", parameter => BlockSlots[Convert.ToInt32(parameter)]);

            Minidiator.Register("BlockWorkflowCallDefine", parameter => InitializeBlockWorkflow());
            Minidiator.Register("BlockWorkflowClearAllBlocks", parameter => DeletePreviouslyDefinedBlocks());

            Minidiator.Register("BlockWorkflowBlankTabDisposeVisualizer", DisposeVisualizers);
            Minidiator.Register("BlockWorkflowBlankTabViewModel.SetUnassignedStls", parameter => { UnassignedStls = (parameter as List<STLFileViewModel>); });
            Minidiator.Register("BlockWorkflowBlankTabViewModel.AddUnassignedStls", parameter => AddUnassignedStls(parameter as List<STLFileViewModel>));
            Minidiator.Register("BlockWorkflowBlankTabViewModel.AddUnassignedStl", parameter => AddUnassignedStl(parameter as STLFileViewModel));
            Minidiator.Register("BlockWorkflowBlankTabViewModel.RemoveUnassignedStl", parameter => RemoveUnassignedStl(parameter as STLFileViewModel));
            Minidiator.Register("BlockWorkflowBlankTabViewModel.RemoveUnassignedStlAt", parameter => RemoveUnassignedStlAt(Convert.ToInt32(parameter)));
            // Sent with the import folder of an object whose folder is deleted after loading.
            Minidiator.Register("RemoveAvailableSTLwithoutSTLImp", parameter => UnassignedStls.Where(stl => stl.ImpFolderPath == parameter as string).ToList().ForEach(stl => RemoveUnassignedStl(stl)));
            Minidiator.Register("BlockWorkflowBlankTabViewModel.GetAssignedStls", _ => AssignedStls);
            Minidiator.Register("BlockWorkflowBlankTabViewModel.SetMachineType", parameter =>
            {
                MachineType = Convert.ToString(parameter);
                MachineImageSource = EngineSets.GetMachineImage(MachineType);
            });
            Minidiator.Register("BlockWorkflowBlankTabViewModel.GetAreAnyBlocksProgramill", _ => AreAnyBlocksProgramill);
            Minidiator.Register("BlockWorkflowBlankTabViewModel.GetDoAnyBlocksHaveRevertedOcclusalSurface", _ => DoAnyBlocksHaveRevertedOcclusalSurface);

            Minidiator.Register("BlockSlotViewModel.OnBlockCreated", _ => OnBlockCreated());
            Minidiator.Register("BlockSlotViewModel.OnBlockDeleted", _ => OnBlockDeleted());
            Minidiator.Register("BlockSlotViewModel.OnStlAssigned", _ => OnStlAssigned());
            Minidiator.Register("BlockSlotViewModel.OnStlUnassigned", _ => OnStlUnassigned());
            Minidiator.Register("BlockWorkflowUnassignBlockStls", parameter =>
            {
                RemoveSTLFromBlock((STLFileViewModelBase)parameter);
            });

            // Starts the async method without awaiting it; that method's own try/catch reports any
            // failure.
            LoadBlankButtonPressedCommand = new DelegateCommand(
            parameter =>
            {
                    OnContinueWithThisSelection();
            });

            // InitBlockSlots fills every slot with a new instance. The lambdas that dereference
            // slots without a null check, such as CanProceedToNextStep, depend on that.
            UnassignedStls = new List<STLFileViewModel>();
            InitBlockSlots();
        }

        /// <summary>
        /// Matches STLs by ID, not by reference. A slot that holds the STL has all of its STLs
        /// unassigned at once and its block regenerated.
        /// </summary>
        private void RemoveSTLFromBlock(STLFileViewModelBase stl)
        {
            foreach (var block in BlockSlots)
            {
                foreach (var stlToRem in block.Stls)
                {
                    if (stlToRem.ID == stl.ID)
                    {
                        block.UnassignStls(true);
                        block.RegenerateBlock();
                    }
                }
            }

        }


        private void InitializeBlockWorkflow()
        {
        }

        /// <summary>
        /// Reference points are renumbered before the blank is generated. If generation returns no
        /// directory, the method stops there. Otherwise it loads the new blank. When the load
        /// returns true, it sets auto-nesting and deletes the defined blocks; when it returns
        /// false, it deletes the generated directory from disk.
        /// </summary>
        async Task OnContinueWithThisSelection()
        {
            try
            {
                ShiftReferencePointsDown();

                var MaterialId = Convert.ToInt16(Minidiator.Send("NewBlankGetMaterialID"));

                //hier muss der Rohling erstellt werden
                var resultBlankDirectory = Minidiator.Send("NewBlankGenerateNewBlankSilently", new object[] { false, MaterialId })?.ToString();

                if (resultBlankDirectory == null)
                {
                    return;
                }

                Minidiator.Send("NewBlankResetFilters");

                Minidiator.Send("BlankTabCallRefreshArchive");

                // The new folder name is mapped to an archive index after the archive refresh
                // above, and that index is passed to the load handler, whose boxed bool result is
                // awaited.
                var showInfo = (bool)await (Task<object>)Minidiator.SendTask("BlankTabCallLoadBlank", Mediator.Instance.Send("BlankTabGetBlankIndexByFolderName", resultBlankDirectory));

                Minidiator.Send("PropertiesUpdateIsAutoPinningEnabled", true);

                if (showInfo)
                {
                    // Auto-nesting is switched on for every strategy type of the current material
                    // except block grinding and block milling.
                    var strategyType = Material.GetStrategieTyp(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true), -1));
                    if (strategyType != ParameterAddresses.CAMStrategyType.BlockGrinding && strategyType != ParameterAddresses.CAMStrategyType.BlockMilling)
                    {
                        Minidiator.Send("PropertiesUpdateIsAutoNestingEnabled", true);
                    }
                    else
                    {
                        Minidiator.Send("PropertiesUpdateIsAutoNestingEnabled", false);
                    }

                    BlockShapes.Clear();
                    this.DeletePreviouslyDefinedBlocks();
                }
                else if (System.IO.Directory.Exists(resultBlankDirectory))
                {
                    System.IO.Directory.Delete(resultBlankDirectory, true);
                }
            }
            catch (Exception e)
            {
                ExceptionHandler.ShowException(e);
            }
            finally
            {
                // Restores the default cursor whether the method completed, returned early or
                // threw.
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Calls DeleteBlock on every slot with (false, false), while OnMachineTypeChanged and
        /// UpdateBlockAvailablities pass (false, true).
        /// </summary>
        private void DeletePreviouslyDefinedBlocks() {
            for (int blockIdx = 0; blockIdx < this.BlockSlots.Length; blockIdx++)
            {
                this.BlockSlots[blockIdx].DeleteBlock(false, false);
            }
        }

        /// <summary>
        /// Numbers the occupied slots 1, 2, 3… in slot order and writes that number into the
        /// ReferencePoint parameter of each STL on the slot. A slot is skipped when no empty slot
        /// comes before it, because its index already equals the count of occupied slots before it.
        /// For example, with blocks in slots 1 and 4, the STLs of slot 1 get 1 and those of slot 4
        /// get 2; with blocks in slots 0 and 1, nothing is written.
        /// </summary>
        private void ShiftReferencePointsDown() {
            int firstBlockIndex = 0;
            for (int blockIdx = 0; blockIdx < this.BlockSlots.Length; blockIdx++) {
                if (this.BlockSlots[blockIdx].ContainsBlock) {
                    if (blockIdx != firstBlockIndex) {
                        for (int stlIdx = 0; stlIdx < this.BlockSlots[blockIdx].Stls.Count; stlIdx++) {
                            this.BlockSlots[blockIdx].Stls[stlIdx].iP[(int)ParameterAddresses.WorkConstants.ReferencePoint] = firstBlockIndex + 1;
                        }
                    }
                    firstBlockIndex++;
                }
            }
        }


        public void AllowDropStlOnBlocks()
        {
            foreach (var block in BlockSlots)
            {
                block.TryAllowStlDrop();
            }
        }

        public void DisallowDropStlOnBlocks()
        {
            foreach (var block in BlockSlots)
            {
                block.DisallowStlDrop();
            }
        }


        /// <summary>
        /// An index out of range returns null, changes nothing and sends no message.
        /// </summary>
        public STLFileViewModel RemoveUnassignedStlAt(int stlIdx)
        {
            if(stlIdx >= 0 && stlIdx < UnassignedStls.Count)
            {
                var stl = UnassignedStls[stlIdx];
                UnassignedStls.RemoveAt(stlIdx);
                UnassignedStls = new List<STLFileViewModel>(UnassignedStls);    // Force UI redraw
                Minidiator.Send("MainTabViewModel.RemoveStl", stl);  //so we can show it in the main-view
                return stl;
            }
            return null;
        }
        /// <summary>
        /// Replaces the list and sends RemoveStl even when the STL was not in the list; the return
        /// value reports whether anything was removed.
        /// </summary>
        public bool RemoveUnassignedStl(STLFileViewModel stl)
        {
            var result = UnassignedStls.Remove(stl);
            UnassignedStls = new List<STLFileViewModel>(UnassignedStls);    // Force UI redraw
            Minidiator.Send("MainTabViewModel.RemoveStl", stl);  //so we can show it in the main-view

            return result;
        }
        public void AddUnassignedStl(STLFileViewModel stl)
        {
            UnassignedStls.Add(stl);
            UnassignedStls = new List<STLFileViewModel>(UnassignedStls);    // Force UI redraw
            Minidiator.Send("MainTabViewModel.AddStl", stl);
        }
        /// <summary>
        /// AddRange requires stls to be non-null.
        /// </summary>
        public void AddUnassignedStls(List<STLFileViewModel> stls)
        {
            UnassignedStls.AddRange(stls);
            UnassignedStls = new List<STLFileViewModel>(UnassignedStls);    // Force UI redraw
            Minidiator.Send("MainTabViewModel.AddStls", stls);
        }

        /// <summary>
        /// Deletes the block of every slot and calls Main.DeleteSTLsFromBlanksFolder. It then
        /// recomputes which slots are available for the new machine and sends the updated slots to
        /// the UpdateBlockPositions handler.
        /// </summary>
        protected void OnMachineTypeChanged()
        {
            foreach (var block in BlockSlots)
            {
                block?.DeleteBlock(false, true);
            }
            Main.DeleteSTLsFromBlanksFolder();
            UpdateBlockAvailablities();
            OnPropertyChanged(nameof(BlockSlots));
            Minidiator.Send("UpdateBlockPositions", BlockSlots);
            Minidiator.Send("NewBlankResetFilters");
        }

        protected void InitBlockSlots()
        {
            BlockSlotViewModel[] slots = new BlockSlotViewModel[MaxBlockCount];
            
            for (int i = 0; i < MaxBlockCount; ++i)
            {
                slots[i] = new BlockSlotViewModel();
            }

            BlockSlots = slots;
        }

        /// <summary>
        /// Marks every slot unavailable first. Each slot index returned for this machine and
        /// Programill state is then marked available and given a 1-based display Position in the
        /// order returned, together with a BlockPositionIndex mapped from that number. For example,
        /// returned indices 2 and 3 get Positions 1 and 2. Returned indices must be below
        /// MaxBlockCount.
        /// </summary>
        protected void UpdateBlockAvailablities()
        {
            foreach (var block in BlockSlots)
            {
                block.IsAvailable = false;
            }

            int nextAvailableSlotPosition = 1;

            short engineType = EngineSets.GetEngineTyp();

            foreach (int availableBlockPosition in BlockPositionModule.GetAvailableBlockPositionsForMachine(
                MachineType, AreAnyBlocksProgramill))
            {
                BlockSlots[availableBlockPosition].IsAvailable = true;
                BlockSlots[availableBlockPosition].Position = nextAvailableSlotPosition;
                BlockSlots[availableBlockPosition].BlockPositionIndex = BlockPositionModule.MapDisplayedPositionToBlockSlotIndex(
                    nextAvailableSlotPosition,
                    engineType,
                    AreAnyBlocksProgramill);
                    nextAvailableSlotPosition++;
            }

            // Slots the machine does not offer lose any block they held.
            foreach (BlockSlotViewModel block in BlockSlots)
            {
                if (!block.IsAvailable)
                {
                    block.DeleteBlock(false, true);
                }
            }

            // Can change AreAnyBlocksProgramill after the deletions above; if it does, the setter
            // runs this method again with the new value.
            UpdateAreAnyBlocksProgramill();
            UpdateDoAnyBlocksHaveRevertedOcclusalSurface();

            OnPropertyChanged(nameof(CanProceedToNextStep));
        }

        /// <summary>
        /// Starts every slot with enough space. For each slot that holds a block, it lets
        /// Material.CheckAvailableNeighbors update the shared flag list, then copies the flags back
        /// by slot index. The material and blank IDs come from the slot at BlockPositionIndex - 1,
        /// so that index must be at least 1 and that slot must have a shape.
        /// </summary>
        protected void UpdateBlockSpaces()
        {
            short engineTyp = EngineSets.GetEngineTyp();

            List<bool> hasEnoughSpace = new List<bool>(BlockSlots.Length);

            for (int i = 0; i < BlockSlots.Length; i++)
            {
                hasEnoughSpace.Add(true);
            }

            foreach (var blockSlot in BlockSlots)
            {
                if (blockSlot.ContainsBlock)
                {
                    int currentIndex = blockSlot.BlockPositionIndex;
                    Material.CheckAvailableNeighbors(
                        currentIndex,
                        BlockSlots[currentIndex - 1].BlockShape.MaterialID,
                        BlockSlots[currentIndex - 1].BlockShape.BlankID,
                        engineTyp,
                        false,
                        hasEnoughSpace);
                }
            }

            for (int i = 0; i < hasEnoughSpace.Count; i++)
            {
                BlockSlots[i].HasEnoughSpace = hasEnoughSpace[i];
            }
        }
        
        /// <summary>
        /// Runs through the BlockSlotViewModel.OnBlockDeleted message. It recomputes the derived
        /// flags and the space checks before raising the change events.
        /// </summary>
        protected void OnBlockDeleted()
        {
            UpdateAreAnyBlocksProgramill();
            UpdateDoAnyBlocksHaveRevertedOcclusalSurface();
            UpdateBlockSpaces();
            OnPropertyChanged(nameof(CanProceedToNextStep));
            OnPropertyChanged(nameof(DoBlocksContainStls));
        }

        /// <summary>
        /// Runs through the BlockSlotViewModel.OnBlockCreated message and does the same
        /// recomputation as OnBlockDeleted.
        /// </summary>
        protected void OnBlockCreated()
        {
            UpdateAreAnyBlocksProgramill();
            UpdateDoAnyBlocksHaveRevertedOcclusalSurface();
            UpdateBlockSpaces();
            OnPropertyChanged(nameof(CanProceedToNextStep));
            OnPropertyChanged(nameof(DoBlocksContainStls));
        }

        /// <summary>
        /// Changes to STLs only affect the derived properties; availability and space are not
        /// recomputed.
        /// </summary>
        protected void OnStlUnassigned()
        {
            OnPropertyChanged(nameof(CanProceedToNextStep));
            OnPropertyChanged(nameof(DoBlocksContainStls));
        }

        protected void OnStlAssigned()
        {
            OnPropertyChanged(nameof(CanProceedToNextStep));
            OnPropertyChanged(nameof(DoBlocksContainStls));
        }

        /// <summary>
        /// Compares each block's MaterialID with this constant. Empty slots and slots without a
        /// shape count as false. A changed result triggers UpdateBlockAvailablities through the
        /// setter.
        /// </summary>
        public void UpdateAreAnyBlocksProgramill()
        {
            int programillMaterialId = 262;
            AreAnyBlocksProgramill = BlockSlots.Any(block => block?.BlockShape?.MaterialID == programillMaterialId);
        }

        /// <summary>
        /// A block counts when Material.MaterialFlipSide returns 1 for its material; slots without
        /// a shape count as false.
        /// </summary>
        public void UpdateDoAnyBlocksHaveRevertedOcclusalSurface()
        {
            DoAnyBlocksHaveRevertedOcclusalSurface = BlockSlots.Any(block =>
            {
                if (block?.BlockShape == null)
                {
                    return false;
                }

                return Material.MaterialFlipSide(block.BlockShape.MaterialID) == 1;
            });
        }

        /// <summary>
        /// Takes the message parameter so it can be registered directly as a handler; the parameter
        /// is ignored.
        /// </summary>
        private void DisposeVisualizers(object parameter)
        {
            BlockViewVisualizer?.Dispose();
        }
    }
}
