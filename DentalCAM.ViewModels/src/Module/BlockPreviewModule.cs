/*
 * One overload renders a block slot: it loads the slot's block STL, then places each restoration's
 * W.stl beside the previous one along X, using up RemainingBlockSpace. The other overload
 * generates Block0.stl from material data, renders it and deletes it. LoadBlockIntoVisualizer
 * clears earlier objects and records the material, blank and bounding box that
 * LoadMeshIntoVisualizer reads later, so a block must be loaded before any mesh. Ids of scene
 * objects gather in _ids until the next ClearPreview.
 */
using DentalCAM.Utils;
using MeldeRix;
using MeldeRix.CNCSim;
using MeldeRix.CNCSimVisualization;
using MeldeRix.Visualization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using MwVector3 = MeldeRix.Vectorf;
using MwBoundingBox = MeldeRix.BoundingBoxf;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Renders blank previews in an off-screen MeldeRix scene. Initialize must run before
    /// Instance is used. Every preview writes to the same Block.png, so each new preview overwrites
    /// the previous one.
    /// </summary>
    public class BlockPreviewModule
    {
        /// <summary>
        /// Block meshes sit here as Block{n}.stl.
        /// </summary>
        public static readonly string BlockDir = Path.Combine(ApplicationInfo.UserDataPath, "Blanks");
        /// <summary>
        /// Built by string concatenation, it points into the same Blanks folder as BlockDir.
        /// </summary>
        private static string previewImagePath = ApplicationInfo.UserDataPath + "\\Blanks\\Block.png";

        /// <summary>
        /// Scene object ids added since the last ClearPreview.
        /// </summary>
        private List<int> _ids;
        /// <summary>
        /// Bounding box of the transformed block mesh, used to right-align meshes.
        /// </summary>
        private MwBoundingBox _currentBlockBoundingBox;
        /// <summary>
        /// Set per block load and read by LoadMeshIntoVisualizer for CenterSTL and the colour
        /// lookup.
        /// </summary>
        private short _currentMaterialId;
        private short _currentBlankId;

        public static BlockPreviewModule Instance { get; private set; }

        protected SimulatorVisualizer Visualizer { get; set; }

        protected Simulator Simulator { get; set; }

        protected MachineTreeViewModel MachineTreeViewModel { get; set; }

        #region Properties

        /// <summary>
        /// Gets whether the module is already initialized.
        /// </summary>
        public bool IsInitialized
        {
            // This reads the static Instance, so it returns true on any object once Initialize has
            // run.
            get { return Instance != null; }
        }
        /// <summary>
        /// The remaining block space.
        /// </summary>
        public float RemainingBlockSpace { get; set; }

        #endregion

        #region ctor


        /// <summary>
        /// Hides the axes and gnomon, builds a simulator with a fresh machine definition node and a
        /// tree view model over it, then initialises the visualizer with that model.
        /// </summary>
        protected BlockPreviewModule(SimulatorVisualizer visualizer)
        {
            Visualizer = visualizer;
            ((SceneViewer)Visualizer).CoordinateAxes.IsVisible = false;
            ((SceneViewer)Visualizer).Gnomon.IsVisible = false;
            Simulator = new Simulator();
            Simulator.MachineDefinition = Simulator.NodeFactory.CreateMachineDefinitionNode();
            MachineTreeViewModel = new MachineTreeViewModel(Simulator);
            Visualizer.Initialize(MachineTreeViewModel);
            _ids = new List<int>();
        }

        public static void Initialize(SimulatorVisualizer visualizer)
        {
            // Each call replaces Instance with a new module.
            Instance = new BlockPreviewModule(visualizer);
        }
        #endregion

        #region Preview

        /// <summary>
        /// Loads the block to the user control and generates the image.
        /// </summary>
        public string GenerateBlockPreview(BlockSlotViewModel blockSlot)
        {
            // Returns null without writing an image when the slot has no shape or its
            // Block{position}.stl is missing.
            if (blockSlot.BlockShape == null) { return null; }
            var blockFileName = GetBlockMeshFilePath(blockSlot.Position);
            if (!File.Exists(blockFileName))
            {
                return null;
            }
            LoadBlockIntoVisualizer(blockFileName, (short)blockSlot.BlockShape.MaterialID, blockSlot.BlockShape.BlankID, blockSlot.BlockShape.BlankHeight, blockSlot.BlockShape.Color, blockSlot.BlockShape.BlankName, blockSlot.IsOnLeftSide);
            // Meshes load in order, and each one uses up block space, so the order sets their
            // positions.
            foreach (STLFileViewModel stl in blockSlot.Stls)
            {
                LoadMeshIntoVisualizer(Path.Combine(stl.ImpFolderPath, "W.stl"), stl, blockSlot.IsOnLeftSide);
            }
            SaveImage(previewImagePath);
            return previewImagePath;
        }

        public string GenerateBlockPreview(int materialId, short blankId, float blankHeight, string colorName, string blankName, bool isLeftAlign = true)
        {
            // Builds a block from material data alone, with no slot involved.
            float zShift = Material.GetMaterialZShift(materialId, blankHeight);
            tdFe[] L = null;
            tdFe[] R = null;
            var blockId = GetFreeBlockID();
            // blockPosition 0 makes the output readable as Block0.stl, which
            // GetBlockMeshFilePath(0) returns below.
            Material.GenerateBlock(
                outputDir: BlockDir,
                blankId: blankId,
                height: blankHeight,
                zShift: zShift,
                T: ref L,
                D: ref R,
                freeBlockID: blockId,
                blockPosition: 0);
            var blockFileName = GetBlockMeshFilePath(0);
            LoadBlockIntoVisualizer(blockFileName, (short)materialId, blankId, blankHeight, colorName, blankName, isLeftAlign);
            SaveImage(previewImagePath);
            if (File.Exists(blockFileName))
            {
                // The generated Block0.stl is removed once the screenshot is saved.
                File.Delete(blockFileName);
            }
            return previewImagePath;
        }
        #endregion

        #region Load STL

        /// <summary>
        /// Loads the block into the visualizer. The block will be centered to the (0,0,0) position.
        /// The position of the objects has to be set accordingly after this function has been called. The visualizer has to be fully initialized.
        /// </summary>
        protected void LoadBlockIntoVisualizer(string STLName, short materialId, short blankId, float height, string colorName, string blankName, bool isLeftAlign = true)
        {
            // Stored before clearing so that later LoadMeshIntoVisualizer calls use this block's
            // material and blank.
            _currentMaterialId = materialId;
            _currentBlankId = blankId;
            // Removes every earlier object, so each block load starts an empty scene.
            ClearPreview();

            Meshf mesh = MeshHelper.ReadSTLf(STLName, Unit.Meter_1);
            // The mesh is transformed due to incompatibility of existing f-unit STLs (e.g. XMaterialManager)
            float[,] transformationMatrix = { { 0f, 1f, 0f, 0f },
                                            { -1f, 0f, 0f, 0f },
                                            { 0f, 0f, 1f, -30f },
                                            { 0f, 0f, 0f, 1f }
                                         };
            // The matrix gives x' = y, y' = -x and z' = z - 30. For example, (10, 0, 0) becomes
            // (0, -10, -30).
            mesh.Transform(TransformationMatrixUtils.ToMwMatrix(transformationMatrix));

            var id = Viewer.AddMesh(Simulator, mesh, false);
            // Captured before the mesh is disposed further down.
            _currentBlockBoundingBox = mesh.BoundingBox;

            var blockWidth = Material.MaxBlockLength;
            var blockHeight = Material.MaxBlockWidth;
            MwBoundingBox fittingBoundingBox;
            // The left-aligned box spans X from 0 to MaxBlockLength; the right-aligned box has the
            // same length but ends at the block's DeltaX. Y is centred at ±MaxBlockWidth/2 and Z
            // is ±1.
            if (isLeftAlign)
            {
                fittingBoundingBox = new MwBoundingBox(new MwVector3(0, -blockHeight / 2, -1), new MwVector3(blockWidth, blockHeight / 2, 1));
            }
            else
            {
                var maxX = _currentBlockBoundingBox.DeltaX;
                fittingBoundingBox = new MwBoundingBox(new MwVector3(maxX - blockWidth, -blockHeight / 2, -1), new MwVector3(maxX, blockHeight / 2, 1));
            }
            // Calculate zoom level to show whole object which is only left aligned:
            Camera camera = ((SceneViewer)Visualizer).GetCamera();
            // The eye sits at Z 10 above the box's X midpoint and looks down -Z with +Y up;
            // FitToScreen then zooms to the box.
            camera.SetEyeViewDirectionUp(new MwVector3(fittingBoundingBox.DeltaX / 2, 0, 10), new MwVector3(0, 0, -1), new MwVector3(0, 1, 0));
            camera.FitToScreen(fittingBoundingBox);
            ((SceneViewer)Visualizer).SetCamera(camera, false);

            mesh.Dispose();
            // get the color settings for the block
            var colors = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkBlank, 0, 0, materialId, blankId, colorName, height, blankName, null, null, true, 0);
            // Only R, G and b from GetTypColor are used, for the WorkBlank type.
            Viewer.SetColor(Simulator, id,
                Color.FromArgb(
                    (int)colors.R,
                    (int)colors.G,
                    (int)colors.b
                    ), true);
            _ids.Add(id);
            // Free space resets to the blank's width, and each mesh loaded afterwards subtracts
            // from it.
            RemainingBlockSpace = Material.GetBlockWidth(blankId);
        }

        protected void LoadMeshIntoVisualizer(string STLName, STLFileViewModelBase meshInstance, bool isLeftAlign)
        {
            tdFe[] S = null;

            // L and A start with one default entry.
            List<tdFe> L = new List<tdFe>() { default(tdFe) };
            List<tdFe> A = new List<tdFe>() { default(tdFe) };

            float XMi = 0;
            float XMa = 0;
            float YMi = 0;
            float YMa = 0;
            float ZMi = 0;
            float ZMa = 0;
            float ert3s = 0;
            float ert4s = 0;
            float ert5s = 0;
            double ert6s = 0;

            // CenterSTL writes the mesh's extents into XMi..ZMa and its triangles into S.
            Import.CenterSTL(STLName, _currentMaterialId, _currentBlankId, ref XMi, ref XMa, ref YMi, ref YMa, ref ZMi, ref ZMa, ref S, L, A, ref ert6s, ref ert3s, ref ert4s, ref ert5s, 1, 1, 1, true);

            // Example, left-aligned: remaining space 40 and mesh width 10 give an offset of 35.
            // Right-aligned: block DeltaX 40, remaining space 40 and width 10 give 40 - 40 + 5 =
            // 5.
            var offset = isLeftAlign
                ? Convert.ToSingle(RemainingBlockSpace) - (XMa - XMi) / 2
                : _currentBlockBoundingBox.DeltaX - Convert.ToSingle(RemainingBlockSpace) + (XMa - XMi) / 2;
            float[,] translateMatrix = {
                { 1, 0, 0, offset },
                { 0, 1, 0 , 0},
                { 0, 0, 1, 0},
                { 0, 0, 0, 1}
            };

            var M = tdFeUtils.ToMesh(S, false);

            M.Transform(TransformationMatrixUtils.ToMwMatrix(translateMatrix));
            var id = Viewer.AddMesh(Simulator, new Meshf(M), false);
            // Each mesh uses its width plus a gap of 1. Example: 40 - (10 + 1) = 29, so a
            // following 8-wide left-aligned mesh gets an offset of 29 - 4 = 25.
            RemainingBlockSpace -= XMa - XMi + 1;
            // get the color settings for the mesh
            var colors = World3D.Instance.GetTypColor(World3D.Instance.Typ3D.WorkS0, 0, 0, _currentMaterialId, _currentBlankId, meshInstance.BlockColor, meshInstance.BlockHeight, meshInstance.BlockSize, null, null, true, 0);
            Viewer.SetColor(Simulator, id,
                Color.FromArgb(
                    (int)colors.R,
                    (int)colors.G,
                    (int)colors.b
                    ), true);
            _ids.Add(id);
        }
        #endregion

        #region Helper Functions

        public int GetFreeBlockID()
        {
            // Files that don't start with "Block" still advance id. The result is the first
            // position whose number isn't id + 1: Block1.stl, Block2.stl and Block4.stl give 3.
            var blockIds = Directory.GetFiles(ApplicationInfo.UserDataPath + "\\Blanks\\", "*.stl");
            var id = 0;
            for (id = 0; id < blockIds.Length; ++id)
            {
                blockIds[id] = Path.GetFileName(blockIds[id]);
                if (blockIds[id].Substring(0, 5) == "Block")
                {
                    int endIndex = blockIds[id].IndexOf(".stl");
                    if (Convert.ToInt32(blockIds[id].Substring(5, endIndex - 5)) != (id + 1))
                    {
                        return id + 1;
                    }
                }
            }
            // When every name matches, the result is the count plus 1: Block1.stl and Block2.stl
            // give 3, and an empty folder gives 1.
            return id + 1;
        }

        protected void ClearPreview()
        {
            // Removes every tracked object from the scene, then forgets its id.
            for (var i = 0; i < _ids.Count; i++)
            {
                Viewer.RemoveObject(Simulator, _ids[i]);
            }
            _ids.Clear();
        }

        public void SaveImage(string path)
        {
            ((SceneViewer)Visualizer).PrepareForDrawing();
            // Yields until the tree view model has no pending async operations, so that the
            // screenshot includes every object just loaded.
            while (MachineTreeViewModel.AreAsyncOperationsPending())
            {
                System.Threading.Thread.Yield();
            }
            ((SceneViewer)Visualizer).SaveScreenshot(path, new ScreenShotOptions() { DrawBackground = false });
        }
        #endregion

        public void UpdateBackgroundColor(Color color)
        {
            ((SceneViewer)Visualizer).BackgroundColorGradient = new ColorGradient(ColorGradientType.Solid, color, color);
        }

        public string GetBlockMeshFilePath(int blockPosition)
        {
            // Example: position 2 gives BlockDir\Block2.stl.
            return Path.Combine(BlockDir, "Block" + blockPosition + ".stl");
        }
    }
}
