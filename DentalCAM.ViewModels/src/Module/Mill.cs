/*
 * Turns the nested blank into one or more mill jobs and later runs the toolpath calculation for
 * the first of them. GenJob loops once per job and keeps the 1-based job number in
 * mGS.ProtDiskJobCount, which the GetCNCFolder calls, GetFileFollowUpList and the count writers
 * read instead of taking it as a parameter. For each job it checks the nesting and fills the job's
 * CNC folder. It then orders the works (GetWorkFollowUpList), lists the processing blocks each
 * work needs (GetFileFollowUpList), regroups them by tool (GetSortedFileFollowUpList) and stores
 * the result with SaveLists. MillFunc reads those lists back through ReadLists and hands them to
 * the calculation. SetDfeInGrid, with FillG, FillV and SetGV, rasterises one triangle into a
 * height grid of GridValue cells.
 */
using DentalCAM.Utils;
using DentalCAM.ViewModels.Interfaces;
using static DentalCAM.ViewModels.Module.ParameterAddresses;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Static, so all its methods share the same mGS and mCNC objects. GenJob resets
    /// mGS.ProtDiskJobCount to 0 only on a successful return, and the helpers that read the counter
    /// expect GenJob to have set it for the current job.
    /// </summary>
    public static class Mill
    {
        public static short EC;
        /// <summary>
        /// Grid column of the lowest X in the bounding box of the last triangle passed to
        /// SetDfeInGrid; within this class only SetDfeInGrid writes it.
        /// </summary>
        private static long mXs;
        /// <summary>
        /// Grid row of the lowest Y in that same bounding box; it is written together with mXs on
        /// every SetDfeInGrid call.
        /// </summary>
        private static long mYs;
        public static GlobalWFlag mW;

       /// <summary>
       /// Blankfolder is the blank to calculate: when it differs from the loaded blank it is loaded
       /// in its place, and the previous blank is reloaded after success. MustCNCfolder, when not
       /// empty, goes to GetNextJobFolder, DefineCNCfolder and the optional
       /// OpenCalculatingJobWindow callback, which cancels the run by returning false. Returns 3
       /// when a check or the user stops the job, and 2 otherwise, including when no work is marked
       /// for milling or a DirectoryNotFoundException is caught.
       /// </summary>
       public static byte GenJob(string Blankfolder, short ArchivIndex, ILicenseService licenseService, string MustCNCfolder = "",Func<string, bool> OpenCalculatingJobWindow = null)
        {


            // res is set to 2 before the first return statement, so callers only ever see 2 or 3.
            byte res = 0;

            string OldFolname = null;
            short OldArchivIndex = 0;
            // WL holds the current job's work order, 1-based with slot 0 unused. After the job
            // loop it is the last job's order, or for block materials the order rebuilt from F.
            short[] WL = null;
            // For block materials F collects the work indexes of every job, so that after the loop
            // the nesting view can be updated for all of them at once.
            var F = new List<short>();
            // D1 is the block list in work order from GetFileFollowUpList, D2 the same rows
            // regrouped by tool with marker rows added by GetSortedFileFollowUpList, and T2 the
            // tool sequence behind those markers.
            MillFileSet[] D1 = null;
            MillFileSet[] D2 = null;
            ToolListSet[] T2 = null;
            // Set once a job folder has been added to CalculatedJobsFolders; the failure path then
            // removes the last entry again.
            bool OldBlankIsLoaded = false;
            bool Success = false;
            bool IsBlockMaterial = false;
            short B;

            mGS.ProtDiskJobCount = 0;
            var JobCount = 0;
            // The job count comes from the material: two for MaterialIsProteticDisk, for the
            // second prosthetic check and for MaterialIsIOP, three when MaterialIsProsthesesNBA
            // holds and exactly three works exist, one per distinct block material ID for block
            // shapes, and one otherwise. For example, block shapes with material IDs 5, 5 and 7
            // give two jobs.
            if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 1)
            {
                JobCount = 2;
            }
            else if (Material.MaterialIsProteticDentsply(Nesting.GetMaterialID(-1, true)) == 1)
            {
                JobCount = 2;
            }
            else if (Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1 && GlobalV.Mp.CountWorks() == 3)
            {
                JobCount = 3;
            }
            else if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
            {
                JobCount = 2;
            }
            else if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
            {
                JobCount = Nesting.GetBlockMaterialIDs(false).Distinct().Count();
                IsBlockMaterial = true;
            }
            else
            {
                JobCount = 1;
            }

            // From here on every exit through L2 that does not set 3 reports 2.
            res = 2;
            // Must run before the loop, because GetWorkFollowUpList reads
            // MaterialToReferencePointBlockMap when the material is a block.
            GlobalV.Mp.GenerateMaterialToReferencePointMap();

            var blank = Nesting.GetBlank();
            // The prefix sum is read once per job and passed to every GetCNCFolder call, so it has
            // to be prepared before any job folder is resolved.
            blank.InitializeDeletedShapesPrefixSum();

            // The works present now are destroyed only after a successful run; a failed run leaves
            // them in place.
            var createdWorks = blank.ActualWorks;

            string lastJobFolder = "";
            Material.SaveMaterialSetValues();
            // A block blank with no block material IDs yields no job: the blank is released, the
            // UI is asked to delete it if it is empty, and 3 is returned before any folder is
            // created.
            if(Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block && JobCount <= 0)
            {
                Nesting.GetBlank().IsBeingUsed = false;
                Mediator.Instance.Send("MainTabCallDeleteIfEmptyBlock", null);
                return 3;
            }
            // Job numbers run from 1 to JobCount, and job n writes into CNC folder index n - 1.
            // The counter is a byte in mGS shared with the helper methods below.
            mGS.ProtDiskJobCount = 1;
            

            while (mGS.ProtDiskJobCount <= JobCount)
            {
                // With three works on this material each job mills a single work: all three are
                // switched to 0, then the work numbered like the current job is switched to 1, so
                // job 2 mills work 2.
                if(Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 1 && GlobalV.Mp.CountWorks() == 3)
                {
                    Nesting.ReSwitchWork(1, 0, 1);
                    Nesting.ReSwitchWork(2, 0, 1);
                    Nesting.ReSwitchWork(3, 0, 1);
                    Nesting.ReSwitchWork(Convert.ToInt16(mGS.ProtDiskJobCount), 1, 1);
                }
                // Remembered so that, after success, the blank that was loaded before this run can
                // be loaded again if Blankfolder replaced it.
                OldFolname = Nesting.GetFolderName();
                OldArchivIndex = Nesting.GetArchivIndex();

                // The next job folder is requested with MustCNCfolder and stored relative to
                // UserDataPath in CalculatedJobsFolders; the job id in transfer is read from that
                // relative path.
                string CNCfolder = GlobalV.Mp.GetNextJobFolder(MustCNCfolder);
                string AdditionalCalculatedFolder = PathUtils.MakeRelativePath(ApplicationInfo.UserDataPath, CNCfolder);
                Nesting.GetBlank().CalculatedJobsFolders.Add(AdditionalCalculatedFolder);
                Nesting.Blank.JobIdInTransfer = Job.GetIdFromPath(AdditionalCalculatedFolder);
                // From here a failure has to remove the CalculatedJobsFolders entry just added;
                // the code after L2 removes the last one.
                OldBlankIsLoaded = true;

                // The current blank is saved and the requested one loaded only when they differ;
                // all later Nesting calls then act on Blankfolder's blank.
                if (Blankfolder != Nesting.GetFolderName())
                {
                    Nesting.SaveBlank(0, "", null, false, null);


                    Nesting.LoadBlank(Blankfolder, ArchivIndex, 1, 0, true, null, false, null);
                }





                string ErrorTxt = "";
                // Check If exits Crash in NestingRegion
                if (ExternUI.Instance.ExternUI_Type() == 0)
                {
                    if (World3D.Instance.collisionGrid.GetCrash() == 1)
                    {
                        MessageWindowLogic.OpenDialog(Language.GEx((int)Language.LI.g_crash_err).ToString(), 1, ref ErrorTxt, true);
                        Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);





                        Minidiator.Send("STLEditIsPanelExpandedUpdated", false);


                        Minidiator.Send("STLEditIsSetPinPanelExpanded", false);



                        res = 3;
                        goto L2;
                    }

                    // Dentsply kann plaziert aber nicht drehen
                    if (World3D.Instance.collisionGrid.GetCrash() == 2 && Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 0)
                    {
                        MessageWindowLogic.OpenDialog(Language.GEx((int)Language.LI.g_crash_rot_err).ToString(), 1, ref ErrorTxt, true);
                        Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);
                        res = 3;
                        goto L2;
                    }
                }
                // JobIdInArchive carries the 1-based job number; the block branch below uses it to
                // pick this job's material.
                Nesting.Blank.JobIdInArchive = mGS.ProtDiskJobCount;


                // For block materials the active shape becomes the first non-deleted shape with
                // this job's material. For other materials it is reset to 0 in job 1 and kept as
                // it is in later jobs.
                if (IsBlockMaterial)
                {
                    var distinctBlockMaterialIDs = Nesting.GetBlockMaterialIDs(false)
                        .Distinct()
                        .ToList();
                    // The same query that set JobCount is repeated here and indexed with
                    // JobIdInArchive - 1, so both must see the same shapes in the same order for
                    // job n to get the n-th material ID.
                    int currentMaterialID = distinctBlockMaterialIDs[Nesting.Blank.JobIdInArchive-1];
                    Nesting.Blank.ActiveShapeIndex = (byte)Nesting.GetShapes().FindIndex(shape => !shape.IsDeleted && shape.MaterialID == currentMaterialID);

                }
                else if (Nesting.Blank.JobIdInArchive==1)
                {
                    Nesting.Blank.ActiveShapeIndex = 0;
                }

                    // The flag is cleared before SaveBlank, so the state saved for this job starts
                    // without an error or cancel mark.
                    Nesting.GetBlank().ErrorOrCanceledCalculation = false;
                // Job 1 saves the blank without writing state to disk; later jobs pass true.
                bool saveStateOnDisk = mGS.ProtDiskJobCount != 1;
                Nesting.SaveBlank(1, "", null, saveStateOnDisk, null, true);




                
                
                Mousecontrol.Instance.ResetSelWork();
                // reg counts works whose Nest_MMill is 1; when none is found the job stops with a
                // message.
                byte reg = 0;
                for (B = 1; B <= GlobalV.Mp.CountWorks(); B++)
                {
                    var currWork = GlobalV.Mp.SendWork(B);
                    if (Convert.ToInt32(GlobalV.Mp.SendWork(B).GetParameter(WorkConstants.Nest_MMill)) == 1)
                    {
                        reg += 1;
                        // For all materials except the prosthetic disk and NBA kinds and the
                        // listed material IDs, each work to mill must have a bar or pin, unless
                        // MaterialHasFixBar is 1 for the material.
                        if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 0 && Nesting.GetMaterialID(-1, true) != 87 && Nesting.GetMaterialID(-1, true) != 23 && Nesting.GetMaterialID(-1, true) != 338 && Nesting.GetMaterialID(-1, true) != 339 && Nesting.GetMaterialID(-1, true) != 340 && Nesting.GetMaterialID(-1, true) != 341 && Material.MaterialIsProsthesesNBA(Nesting.GetMaterialID(-1, true)) == 0 )
                        {
                            // A missing bar always ends the run with 3; answering 1 to the dialog
                            // only opens the pin panels so the user can add one.
                            if (currWork.HasBar() == false && Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true)) == 0)
                            {
                                // Info:Bar PIN cut?
                                if(MessageWindowLogic.OpenDialog(Language.GEx((int)Language.LI.g_msgbox_barPin).ToString(),1,ref ErrorTxt, true) == 1)
                                {
                                  Minidiator.Send("STLEditIsPanelExpandedUpdated", true);
                                  Minidiator.Send("STLEditIsSetPinPanelExpanded", true);
                                }
                                res = 3;
                                goto L2;
                            }
                            // Works with only type-3 bars stop the run only when the two-button
                            // dialog returns 0; any other answer lets the check move on to the
                            // next work.
                            if (currWork.HasOnlyType3Bars() == true && Material.MaterialHasFixBar(Nesting.GetMaterialID(-1, true)) == 0)
                            {
                                if (MessageWindowLogic.OpenDialog(Language.GEx((int)Language.LI.g_msgbox_type3Bar).ToString(), 2, ref ErrorTxt, true)==0)
                                {
                                    Minidiator.Send("STLEditIsPanelExpandedUpdated", true);
                                    Minidiator.Send("STLEditIsSetPinPanelExpanded", true);
                                    res = 3;
                                    goto L2;
                                }
                                    
                            }
                        }


                    }
                }

                // No work is marked for milling: the blank is released and the run ends through L2
                // with 2, not 3.
                if (reg == 0)
                {
                    ErrorTxt = "";
                    MessageWindowLogic.OpenDialog(Language.GEx((int)Language.LI.g_no_workspace).ToString(), 1, ref ErrorTxt, true);
                    Nesting.GetBlank().IsBeingUsed = false;
                    goto L2;
                }

                // Da Fensterumschaltung nicht mehr vorgenommen wird, kann der Bearbeiten Button nun wieder aktiviert werden
                Mousecontrol.Instance.SetMouseAction(Mousecontrol.Instance.ma.Nesting);






                // The height check, the loading indicator and the calculating window are handled
                // once, in job 1; a callback that returns false cancels the whole run with 3.
                if (mGS.ProtDiskJobCount == 1)
                {  // Höhen-Kompatibilitäts-Check - Vergleich STL-Höhe zur Rohlingshöhe
                    CompareSTLAndMaterialHeight();




                    // Anzeige dialogbox "wird kalkuliert"--> CNCCalculating Window
                    Mediator.Instance.Send("SetIsWindowLoading", true);

                    if (OpenCalculatingJobWindow != null)
                    {
                        if (!OpenCalculatingJobWindow(MustCNCfolder))
                        {
                            res = 3;
                            goto L2;
                        }


                    }

                }

                // Markierung des Blank entfernen
                Nesting.GetBlank().IsBeingUsed = false;

                // Captured once so that every GetCNCFolder call in this job resolves the same
                // folder.
                var DeletedShapesPrefixSum = Nesting.GetBlank().DeletedShapesPrefixSum;

                #region FlipDisk
                // Only DirectoryNotFoundException is caught here; it ends the run through L2 with
                // 2.
                try
                {
                    GlobalV.Mp.DefineCNCfolder(MustCNCfolder);
                    // For flip-side materials each shape's block mesh is regenerated, moved to
                    // that shape's reference point and saved back, and all blocks are merged into
                    // Blank.stl before the layered meshes are built.
                    if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                    {
                        List<tdFe> Dfes = new List<tdFe>();
                        string BlankFolder = Nesting.GetBlank().FolderName;
                        List<Blank.Shape> shapes = Nesting.GetShapes(); //Blank-Variable
                        P3D[] refPoints;
                        // refPoints is indexed from 1: shape i uses refPoints[i + 1].
                        Material.GetRefPointsOfBlank(Nesting.GetShapes(), out refPoints);
                        for (int i = 0; i < shapes.Count; i++)
                        {
                            List<tdFe> DfeSingleBlock = new List<tdFe>();
                            tdFe[] BlankDrCo = null;
                            tdFe[] BlankDr = null;
                            Material.GenerateBlock(BlankFolder, shapes[i].BlankID, shapes[i].BlankHeight, Material.GetMaterialZShift(shapes[i].MaterialID, shapes[i].BlankHeight), ref BlankDrCo, ref BlankDr, 0, shapes[i].BlockPosition);
                            MW_DataGen.ReadSTL(Path.Combine(BlankFolder, $"Block{shapes[i].BlockPosition}.stl"), out BlankDr, out _);
                            // The loop starts at 1 and leaves index 0 of the facet array unused,
                            // as the other facet loops in this class do.
                            for (int ii = 1; ii <= BlankDr.GetUpperBound(0); ii++)
                            {
                                tdFe DfeTemp = BlankDr[ii];
                                Material.TransformDFeToRefPoint(ref refPoints[i + 1], ref BlankDr[ii], ref DfeTemp);
                                Dfes.Add(DfeTemp);
                                DfeSingleBlock.Add(DfeTemp);
                            }
                            // Each block file is overwritten with its own transformed facets,
                            // while Dfes gathers the facets of every block for Blank.stl.
                            MW_DataGen.SaveFieldInFile(DfeSingleBlock, Path.Combine(BlankFolder, $"Block{shapes[i].BlockPosition}.stl"));
                        }

                        MW_DataGen.SaveFieldInFile(Dfes, BlankFolder + "\\Blank.stl");



                       







                        // The layer heights are taken from the first shape only and then applied
                        // to the meshes of every block.
                        Material.GetZmultiColorBlank(shapes[0].MaterialID, shapes[0].Diameter, shapes[0].BlankHeight, shapes[0].Color, out float[][] MultiColorZ, shapes[0].Layers, shapes);

                        // Generate layered meshes for the blocks
                        Material.GenerateMultiLayerMeshesForBlocks(MultiColorZ, shapes.Count, shapes, BlankFolder, refPoints);
                    }
                #endregion

                // The job's CNC folder is emptied only in an interactive run, that is with
                // AutoCalc 0 and ExternUI_Type() 0.
                if (GlobalV.AutoCalc == 0 && ExternUI.Instance.ExternUI_Type() == 0)
                {

                    Transfer.ClearFolder(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\");
                }

                // Progress -1 writes -100 to CAMprog.txt and, since it is not above 0, sends no
                // job progress; SaveProgress(1) in MillFunc later deletes the file.
                SaveProgress(-1, GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\CAMprog.txt");
                // For IOP materials each work's two IO halves are merged into STL_IOMB.stl, which
                // the rotation block of job 2 loads.
                if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    for (int i = 1; i <= GlobalV.Mp.CountWorks(); i++)
                    {
                        var workFolderName = Nesting.GetWFolname(GlobalV.Mp.SendWork((short)i));
                        List<string> filesToMerge = new List<string>
                        {
                            workFolderName + "\\STL_IOB0.stl",
                            workFolderName + "\\STL_IOT0.stl"
                        };

                        IVOS.MergeIOFile(workFolderName + "\\STL_IOMB.stl", filesToMerge, false);
                    }
                }



                #region CEREC OPI Unterkiefer 180°-Drehung
                // Job 2 of an IOP material only: each work's merged mesh is shown, turned to the
                // holder position, photographed from the top with and without the holder, and
                // removed. The work's surface, mill time and workspace are then recalculated.
                if (Material.MaterialIsIOP(Nesting.GetMaterialID(-1, true)) == 1 && mGS.ProtDiskJobCount == 2)
                {
                    for (int W = 1; W <= GlobalV.Mp.CountWorks(); W++)
                    {


                        object[] Parameters = null;
                        tdFe[] DfEs = null;
                        float[,] Transtemp = null;
                        float transx = 0;
                        float transy = 0;
                        float transz = 0;
                        float rotx = 0;
                        float roty = 0;
                        float rotz = 0;
                        Work WorkTemp = GlobalV.Mp.SendWork((Int16)WL[W]);
                        WorkTemp.SendTransMatrix(ref Transtemp);

                        // The merged mesh is added as a work element on shape 0; the returned ID
                        // is removed again once the pictures are taken.
                        Int16 ID = World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, Nesting.GetWFolname(WorkTemp) + "STL_IOMB.stl", World3D.Instance.Typ3D.WorkS0, blank.GetShape(0), -1);

                        MW_Shell.apiSleep(600);
                        Int16 ID_Origin = World3D.Instance.SendID3D(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, World3D.Instance.Typ3D.Blank);
                        MeldeRix.TransformationMatrixManaged Origin = Viewer.GetTransformationMatrix(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID_Origin);



                        // On engine type 5 the work is first reset to the identity matrix, then
                        // the holder origin and the work are turned by 135 degrees (about 2.356
                        // rad, passed as the last angle argument) and combined with the work's
                        // stored matrix. Other engines only get the stored matrix.
                        if (EngineSets.GetEngineTyp(0) == 5)
                        {

                            float[,] idMatrix = new float[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
                            World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ref WorkTemp, idMatrix, 1, 1);


                            MW_Shell.apiSleep(600);


                            // rotate the holder with the Work to match the holder position
                            float[,] RTemp = null;
                            World3D.Instance.GetTransMatrix(transx, transy, transz, rotx, roty, (float)(135 * (Math.PI / 180)), ref RTemp);
                            MW_Shell.apiSleep(600);
                            MeldeRix.TransformationMatrixManaged RTempmw = TransformationMatrixUtils.ToMwMatrix(RTemp);

                            MeldeRix.TransformationMatrixManaged Transtempmw = TransformationMatrixUtils.ToMwMatrix(Transtemp);
                            // rotate the holder with the Work
                            Origin = Origin * RTempmw;
                            RTempmw = RTempmw * Transtempmw;

                            //rotate the Work
                            float[,] OriginFloat = new float[4,4];
                            // Copies both 4×4 matrices element by element into float arrays for
                            // SetTransformation; Transtemp is reused as the work's new matrix.
                            for (int row = 0; row < 4; row++)
                            {
                                for (int col = 0; col < 4; col++)
                                {
                                    Transtemp[row, col] = RTempmw[row, col];
                                    OriginFloat[row, col] = Origin[row, col];

                                }
                            }

                            Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID, Transtemp);
                            Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID_Origin, OriginFloat);
                            World3D.Instance.TransformWork(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ref WorkTemp, Transtemp, 1, 1);


                        }
                        else
                        {
                            //rotate the work
                            Viewer.SetTransformation(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID, Transtemp);
                        }

                        // The pictures are saved with the holder shown, then with it hidden for
                        // the blank picture, and afterwards the holder is shown again.
                        MW_Shell.apiSleep(2500);
                        World3D.Instance.SavePic3D(3, Nesting.GetFolderName() + "JobPictureTopView.png");
                        World3D.Instance.ToggleMachineHolder(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, 0);
                        World3D.Instance.SavePic3D(3, blank.FolderName + "JobPictureTopView_Blank.png");

                        World3D.Instance.ToggleMachineHolder(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, 1);

                        //remove the blank and work from stock view
                        World3D.Instance.Remove3DID(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID);


                        // Save Work to User directory
                        WorkTemp.SendParameters(ref Parameters);



                        // CheckSTLInBlank recomputes the work's parameters from its mesh; only
                        // C_Surface is copied back before mill time and workspace are
                        // recalculated.
                        Import.CheckSTLInBlank(ref Parameters, Nesting.GetMaterialID(-1, true), ref DfEs, ref transx, ref transy, ref transz, ref rotx, ref roty, ref rotz, false);


                        WorkTemp.SetParameter(WorkConstants.C_Surface, Parameters[(int)WorkConstants.C_Surface], true);

                        MillTime.CalcMillTime(Nesting.GetBlank(), WorkTemp);





                        Wimport.RecalcWorkspace(ref WorkTemp);

                    }
                }
                #endregion


                #region CopyPicture
                // CopyImg des JobPictureTopView/Bottom in Order Folder for PowerView
                if (System.IO.File.Exists(Blankfolder + "\\JobPictureTopView.png"))
                {
                    // Each of the four pictures is copied only if it exists, and an existing copy
                    // in the CNC folder is overwritten.
                    System.IO.File.Copy(Blankfolder + "\\JobPictureTopView.png", GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\JobPictureTopView.png", true);
                }

                // CopyImg des JobPictureTopView_Blank/Bottom in Order Folder for PowerView
                if (System.IO.File.Exists(Blankfolder + "\\JobPictureTopView_Blank.png"))
                {
                    System.IO.File.Copy(Blankfolder + "\\JobPictureTopView_Blank.png", GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\JobPictureTopView_Blank.png", true);
                }

                // CopyImg des JobPictureBottomView/Bottom in Order Folder for PowerView
                if (System.IO.File.Exists(Blankfolder + "\\JobPictureBottomView.png"))
                {
                    System.IO.File.Copy(Blankfolder + "\\JobPictureBottomView.png", GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\JobPictureBottomView.png", true);
                }

                // CopyImg des JobPictureBottomView_Blank/Bottom in Order Folder for PowerView
                if (System.IO.File.Exists(Blankfolder + "\\JobPictureBottomView_Blank.png"))
                {
                    System.IO.File.Copy(Blankfolder + "\\JobPictureBottomView_Blank.png", GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\JobPictureBottomView_Blank.png", true);
                }
                #endregion

                // The loaded blank folder is copied into CNC\Blank. Substring drops the last
                // character of GetFolderName, the trailing separator that the plain string joins
                // with GetFolderName elsewhere in this method depend on.
                System.IO.Directory.CreateDirectory(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\Blank");
                DentalCAM.Utils.DirectoryUtils.CopyDirectory(Nesting.GetFolderName().Substring(0, Nesting.GetFolderName().Length - 1), GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\Blank");

                // The user's MST folder is copied into CNC\MST as well.
                System.IO.Directory.CreateDirectory(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\MST");
                DentalCAM.Utils.DirectoryUtils.CopyDirectory((Path.Combine(DentalCAM.Utils.ApplicationInfo.UserDataPath, "MST")), GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\MST");




                // Processing blocks and tools must be loaded for the current material before the
                // work and block lists below are built, since GetFileFollowUpList walks
                // FP.NumProcessing().
                FP.GetFB(Nesting.GetMaterialID(-1, true));


                Tools.GetTools();





                // Die Arbeits-Reihenfolge für die Bearbeitung wird bestimmt
                GetWorkFollowUpList(ref GlobalV.Mp, ref WL);





                // Arbeitsreihenfolge und Parameter Sichern
                Main.DCCP(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum), "Worklist");
                // Logs the work order as W<position>:<work index>; slot 0 is not logged. The order
                // comes from GetWorkFollowUpList just above.
                for (int W = 1; W < WL.GetLength(0); W++)
                {
                    Main.DCCP(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum), "W" + W.ToString() + ":" + WL[W].ToString());
                }


                // Die exakte Arbeitsreihenfolge bestimmen
                GetFileFollowUpList(GlobalV.Mp, WL, ref D1);






                Main.DCCP(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum), "FileListResult");
                // Logs every D1 row as W<work index>B<block>T<tool>; D1 is then regrouped into D2
                // with marker rows and the tool list T2.
                for (Int16 W = 1; W < D1.GetLength(0); W++)
                {
                    Main.DCCP(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum), "W" + D1[W].WIndex.ToString() + "B" + D1[W].BIndex.ToString() + "T" + D1[W].TNr.ToString());
                }

                // Das Ergebnis muß analysiert und so umsortiert werden, daß alles möglichst
                // wenig rasselt und ohne Werkzeugwechsel bearbeitet werden kann
                GetSortedFileFollowUpList(ref WL, ref D1, ref D2, ref T2);




                // The cycle count covers D2 rows with WNr above 0, so marker rows are left out;
                // the tool-change count follows changes of TIndex. Both find their folder through
                // mGS.ProtDiskJobCount.
                WriteNumberOfCycles(D2);
                WriteNumberOfToolChanges(D2);


                #region Save STL-Calculation_Status in STLProt
                // Each ordered work's STL protocol record is marked as calculated, and the ID
                // returned by the call is stored back on the work.
                for (int W = 1; W < WL.GetLength(0); W++)
                {
                    object STLProtDSID = GlobalV.Mp.SendWork(WL[W]).GetParameter(WorkConstants.Imp_STLProtDSID);
                    var STLStatus = STLstatusProt.Instance.STLstatus;
                    STLstatusProt.Instance.SaveSTLStatusProt(GlobalV.S[(short)HK.Set.STLimpPath].GetVal().ToString() + "\\STLprot.db", ref STLProtDSID, STLStatus.MillJobCalculated, -100000);
                    GlobalV.Mp.SendWork(WL[W]).SetParameter(WorkConstants.Imp_STLProtDSID, STLProtDSID, true);
                }
                #endregion Save STL-Calculation_Status

                // Report
                if (Convert.ToInt32(GlobalV.S[(short)HK.Set.ShowReport].GetVal()) == 1 && (GlobalV.AutoCalc == 0))
                {
                    // The report is made only when the ShowReport setting is 1 and the run is not
                    // an automatic calculation.
                    Report.DoReport(GlobalV.Mp, WL);
                }




                // Bilder für Cavis
                if (Material.GetMSP(Material.GetMaterialIndex(Nesting.GetMaterialID(-1, true)), HK.Set.MS.FitCheck) == 1)
                {
                    // Fit-check pictures are taken only for materials whose FitCheck setting is 1.
                    GetPicsForCavis(ref WL, GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum));
                }

                // Es folgen nun die Protokollierungsroutinen
                Transfer.CreateProtocol(ref GlobalV.Mp, ref WL, ref D2, ref T2, licenseService);




                // Dies wird gebraucht, um die WZ/Werkstück-Reihenfolge zu bestimmen
                for (Int16 W = 1; W < D2.GetLength(0); W++)
                {
                    // Rows with WNr 0 are the tool-change markers from GetSortedFileFollowUpList;
                    // each one gets its tool description file.
                    if (D2[W].WNr == 0)
                    {
                        // Write WZG-Description
                        OutPut.CreateIniFile(ref D2[W], mGS.ProtDiskJobCount - 1);
                    }
                }


                // Für den Fall ein Dental Job ist (es wird nur der Masterjob geschrieben)
                SaveLists(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum), ref WL, ref D2);

                // SaveLists, called just before, has already rewritten D2's WIndex values in
                // place; the tool-information block further down reads those shifted values.
                Main.SaveSettings();

                //Copy CAMSettings to Mill folder
                if (!System.IO.File.Exists(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\CAMset"))
                {
                    System.IO.Directory.CreateDirectory(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\CAMset");
                }
                System.IO.File.Copy(Path.Combine(DentalCAM.Utils.ApplicationInfo.UserDataPath, "Set.pdt"), GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\CAMset" + "\\Set.pdt");
                }
                catch (DirectoryNotFoundException ex)
                {
                    // A missing folder is traced and shown to the user; the run ends through L2
                    // with 2, and the last CalculatedJobsFolders entry is removed.
                    ErrorTxt = "";
                    // Invalid Folder
                    ExceptionHandler.TraceException(ex);
                    MessageWindowLogic.OpenDialog(Tx.T("MainWindow.Invalid folder"), 1, ref ErrorTxt);
                    goto L2;
                }





                // Copy Blankfolder to CNCdataFolder
                string filePath = new System.IO.DirectoryInfo(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), DeletedShapesPrefixSum) + "\\Blank").FullName; // Get full path

                // Parse the JSON file content
                JObject json = JObject.Parse(IOStreamHelper.ReadAllText(filePath + "\\BD.json"));

                // Move blank to job_x/Blank, requires: blank contains: Calculated\\job_x

                //      Rohling wird an die Stelle "Dentalcam\Blank\Calculated\job_x\Blank" verscheiben
                //      Diese Arbeitsweise ist notwendig, da wir den Stl.Rohling händisch bearbeiten können

                string targetPath = Path.Combine(Nesting.GetBlank().OriginalBlankArchive, "Calculated");


                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }
                // The new job number is the count of folders already in Calculated plus one: with
                // four folders present jobId is 5, formatted with fctAddZeros to 6 places, and
                // \Blank is appended.
                var jobId = Directory.GetDirectories(targetPath).Length + 1;

                var calculatedJobFolder = $"{targetPath}\\job_{Format.fctAddZeros(jobId.ToString(), 6)}\\Blank";
                lastJobFolder = calculatedJobFolder;

                // Stored relative to the archive folder; the copy pass after the job loop turns it
                // back into an absolute path with the same base.
                string calculatedJobFolderRelativePath = DentalCAM.Utils.PathUtils.MakeRelativePath(
                    GlobalV.S[(short)HK.Set.ArchiveFolder].GetVal().ToString(),
                    calculatedJobFolder);

                json["currentCalculatedJobFolder"] = calculatedJobFolderRelativePath;
                json["isInCalculationQueue"] = true;

                // Only in D.Smile: Write tool-information (match tool names to worknr)
                if (Nesting.GetBlank().GetMaterialID(-1,true) == 159)
                {
                    Dictionary<int, HashSet<short>> workToTools = new Dictionary<int, HashSet<short>>();

                    // Row 0 and the marker rows of D2 carry WIndex 0, so their tools are gathered
                    // under key 0 as well.
                    foreach (MillFileSet entry in D2)
                    {
                        if (!workToTools.ContainsKey(entry.WIndex))
                            workToTools[entry.WIndex] = new HashSet<short>();

                        workToTools[entry.WIndex].Add(entry.TNr);
                    }

                    var toolParameters = Work.GetAllToolParameters();

                    foreach (var workIndex in workToTools.Keys)
                    {
                        // Only work indexes inside the JSON works array are written; any other key
                        // is skipped.
                        if (workIndex < json["works"].Count())
                        {
                            var toolNumbers = workToTools[workIndex];
                            var toolIndexes = new List<short>();



                            foreach (var toolNumber in toolNumbers)
                            {
                                // Each CAM tool number is mapped to a tool index, and its
                                // work-parameter columns are added; two tools can name the same
                                // column.
                                int index = Tools.GetToolIndexByCamCode(toolNumber);
                                List<short> values = ToolViewModel.GetToolWorkParameters(Tools.GetToolName(index), index);
                                toolIndexes.AddRange(values);
                            }
                            foreach (var column in toolParameters.Values)
                            {
                                json["works"][workIndex][column] = 0d;
                            }
                            foreach (var index in toolIndexes)
                            {
                                json["works"][workIndex][toolParameters[index]] = 1000d;
                            }

                        }
                    }
                }




                // MillFunc passes this absolute folder to the residual-material protocol, so it
                // has to be set before that calculation runs.
                Nesting.GetBlank().CurrentCalculatedJobFolderAbsolute=calculatedJobFolder;
                System.IO.Directory.CreateDirectory(calculatedJobFolder);

                // Save Szenario-Image if machined
                if (Convert.ToInt32(GlobalV.S[(short)HK.Set.WorkStatusMilled].GetVal()) == 2 && GlobalV.AutoCalc == 0)
                {
                    Nesting.SaveSzenario(calculatedJobFolder);
                }


                Nesting.SaveBlank(0, "", null, true, null);



                string jsonString = json.ToString();
                // The same JSON text goes to the new calculated job folder and to CNC\Blank; the
                // copy pass after the loop reads the CNC copy to find the calculated folder.
                DentalCAM.Utils.IOStreamHelper.WriteAllText(calculatedJobFolder + "\\BD.json", jsonString);
                DentalCAM.Utils.IOStreamHelper.WriteAllText(filePath + "\\BD.json", jsonString);

                // Control mirror STl
                List<string> fileList = Directory.EnumerateFiles(calculatedJobFolder, "*", SearchOption.TopDirectoryOnly)
                    .Select(path => path.Substring(path.LastIndexOf('\\') + 1))
                    .ToList();
                float[,] TransM = null;
                // Flip-side materials turn every STL in the calculated folder by pi: around the
                // first angle argument when the engine turns around a parallel axis, otherwise
                // around the second. Files whose names start with Steg are left as they are.
                if (Material.MaterialFlipSide(Nesting.GetMaterialID(-1, true)) == 1)
                {
                    if (EngineSets.GetParalellAxisTurn(0) == 1)
                    {
                        World3D.Instance.GetTransMatrix(0, 0, 0, (float)(Calc.Pi()), 0, 0, ref TransM);
                    }
                    else
                    {
                        World3D.Instance.GetTransMatrix(0, 0, 0, 0, (float)(Calc.Pi()), 0, ref TransM);
                    }

                    for (int n = 0; n <= fileList.Count - 1; n++)
                    {
                        string stlfile = fileList[n];
                        if (stlfile.Substring(stlfile.Length - 4, 4) == ".stl" && stlfile.Substring(0, 4) != "Steg")
                        {
                            float plus1 = 0, plus2 = 0;
                            MW_DataGen.TransSTL(calculatedJobFolder + "\\" + stlfile, ref TransM, ref plus1, ref plus2, mGS.ProtDiskJobCount - 1);
                        }
                    }
                }


                // Block materials add each job's work order to F.
                if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                {
                    for (int W = 1; W < WL.Length; W++)
                    {
                        F.Add(WL[W]);
                    }
                }



                mGS.ProtDiskJobCount += 1;
            }

            #region Rewrite Worknumbers in Nestingregion
            // Interactive runs only: every milled work is switched in the nesting view to the
            // WorkStatusMilled state. For block materials WL is rebuilt from F with slot 0 set to
            // 0 so it covers all jobs; otherwise it is the last job's order.
            if (ExternUI.Instance.ExternUI_Type() == 0)
            {

                if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                {
                    WL = new short[F.Count + 1];
                    WL[0] = 0;
                    for (int W = 1; W <= F.Count; W++)
                    {
                        WL[W] = F[W - 1];
                    }
                }

                for (int W = 1; W < WL.Length; W++)
                {
                    Nesting.ReSwitchWork(Convert.ToInt16(GlobalV.Mp.SendWork(WL[W]).GetParameter(WorkConstants.Nest_Windex)), Convert.ToInt16(GlobalV.S[(short)HK.Set.WorkStatusMilled].GetVal()), 1);
                }

                // The blank is saved with lastJobFolder, the calculated folder of the last job
                // written.
                Nesting.SaveBlank(0, "", null, false, lastJobFolder);
            }
            #endregion


            // Second pass over all jobs: each job's lists are read back, and every milled work's
            // folder is copied from the original blank archive into that job's calculated folder.
            mGS.ProtDiskJobCount = 1;

            while (mGS.ProtDiskJobCount <= JobCount)
            {
                var deletedShapesPrefixSum = Nesting.GetBlank().DeletedShapesPrefixSum;
                int[] WLs = null;
                MillFileSet[] DLs = null;

                Mill.ReadLists(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), deletedShapesPrefixSum), ref WLs, ref DLs);
                // gefunden marks work positions already copied, so a work with several blocks is
                // copied once. Marker rows (WNr 0) and rows with BIndex 0 are skipped.
                byte[] gefunden = new byte[Convert.ToInt16(WLs.Length - 1) + 1];
                //Copy all works in corresponding folder to CAMOrder directory
                for (int WG = 1; WG < DLs.Length; WG++)
                {
                    if (DLs[WG].BIndex > 0 && DLs[WG].WNr > 0 && gefunden[DLs[WG].WNr] == 0)
                    {
                        gefunden[DLs[WG].WNr] = 1;
                        // The CNC copy of BD.json names the calculated folder relative to the
                        // archive folder; it is made absolute again with the same base used when
                        // it was written.
                        JObject jsonFile = JObject.Parse(IOStreamHelper.ReadAllText(GlobalV.Mp.GetCNCFolder((Int16)(mGS.ProtDiskJobCount - 1), deletedShapesPrefixSum) + "\\Blank\\BD.json"));
                        string currentBlankFolderPath = Nesting.GetBlank().OriginalBlankArchive;
                        string OriginalBlankPath = DentalCAM.Utils.PathUtils.MakeAbsolutePath(
                            GlobalV.S[(short)HK.Set.ArchiveFolder].GetVal().ToString(),
                            jsonFile["currentCalculatedJobFolder"].ToString());

                        JObject jsonBlankFile = JObject.Parse(IOStreamHelper.ReadAllText(OriginalBlankPath + "\\BD.json"));

                        // The list holds 1-based work indexes while the JSON works array is
                        // 0-based, hence the -1: work 3 reads works[2]. These are the shifted
                        // indexes SaveLists wrote.
                        JObject jsonWork = jsonBlankFile["works"][(Int16)WLs[DLs[WG].WNr] - 1] as JObject;
                        string folderWork = jsonWork["Nest_WorkFolderName"].ToString();

                        IOStreamHelper.WriteAllText(OriginalBlankPath + "\\BD.json", jsonBlankFile.ToString());

                        string newPath = OriginalBlankPath + "\\" + jsonWork["Nest_WorkFolderName"];


                        System.IO.Directory.CreateDirectory(newPath);
                        DentalCAM.Utils.DirectoryUtils.CopyDirectory(currentBlankFolderPath + "\\" + folderWork, newPath);
                    }
                }
                mGS.ProtDiskJobCount += 1;
            }
            // Reached only when every job and copy finished: the CNC timer is enabled and Success
            // is set.
            Minidiator.Send("MainTimerCNCEnablementUpdated", true);
            Success = true;

            // Every failure exit jumps here with res already at 2 or 3.
            L2:

            if (!Success)
            {
                // A failed run removes the most recently added CalculatedJobsFolders entry and
                // returns without reloading the old blank or destroying works.
                if (OldBlankIsLoaded == true)
                {
                    Nesting.GetBlank().CalculatedJobsFolders.RemoveAt(Nesting.GetBlank().CalculatedJobsFolders.Count-1);
                }
                return res;
            }
            

            // After success the blank that was loaded before is reloaded if it differs and had a
            // name; then the works present at the start are destroyed and the job counter is reset
            // to 0.
            if (Nesting.GetFolderName() != OldFolname && !string.IsNullOrEmpty(OldFolname))
            {
                Nesting.LoadBlank(OldFolname, OldArchivIndex, 0);
            }

            foreach(var work in createdWorks)
            {
                work.Destroy();
            }
            mGS.ProtDiskJobCount = 0;

            return res;

        }

        /// <summary>
        /// For every work in WL order and each fit file CavC1 to CavC&lt;C_NumFits&gt; in its
        /// folder, places a ring marker at the fit, moves it with the work's matrix and saves a
        /// picture named by work position and fit number into JobFolName. The view is switched to
        /// perspective 1 with a transparent blank first and back to perspective 0 at the end.
        /// </summary>
        public static void GetPicsForCavis(ref short[] WL, string JobFolName)
        {
            float[,] TM = null;
            tdFe[] Fe1 = null;
            // The ring template is read once; for each fit its facets are copied into Fe1_t and
            // moved, and slot 0 of Fe1_t stays default.
            MW_DataGen.ReadSTL(DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath() + "\\GE\\Ring.stl", out tdFe[] Fe2, out _);
            tdFe[] Fe1_t = new tdFe[Fe2.GetLength(0)];

            short ID = 0;
            Blank Blank = Nesting.GetBlank();


            World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer", null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 1, Blank.GetShape(0).MaterialID);
            World3D.Instance.SetBlankTransparency(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, 1);
            for (short W = 1; W < WL.GetLength(0); W++)
            {
                var work = GlobalV.Mp.SendWork((Int16)(WL[W]));

                // The fit files are read from the CNC job's Blank copy, under the work's folder
                // name.
                var CavisFolder = JobFolName + "\\Blank\\" + work.GetParameter(WorkConstants.Nest_WorkFolderName)?.ToString() + "\\";
                for (short c = 1; c <= Convert.ToInt32(work.GetParameter(WorkConstants.C_NumFits)); c++)
                {
                    // A fit file whose read does not return 1 is skipped, so no marker and no
                    // picture are made for it.
                    if (Convert.ToInt32(MW_DataGen.ReadSTL(CavisFolder + "CavC" + c.ToString() + ".stl", out Fe1, out _)) == 1)
                    {
                        // Translation only: the ring is moved so its origin lands on the first
                        // point of the fit's facet 1, at Z -40.
                        World3D.Instance.GetTransMatrix(Fe1[1].Point1X, Fe1[1].Point1Y, -40, 0, 0, 0, ref TM);
                        for (short FN = 1; FN < Fe2.GetLength(0); FN++)
                        {
                            Fe1_t[FN] = Fe2[FN];
                            World3D.Instance.TransDfe3D(ref Fe1_t[FN], ref TM);
                        }
                        // Dateinamen mit Index
                        MW_DataGen.SaveFieldInFile(ref Fe1_t, DentalCAM.Utils.ApplicationInfo.UserDataPath + "\\meshes\\R.stl");

                        // Eintrag 3D 
                        ID = World3D.Instance.Add3Delement(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, DentalCAM.Utils.ApplicationInfo.UserDataPath + "\\meshes\\R.stl" , World3D.Instance.Typ3D.CaviMarker, Blank.GetShape(0), 1, 1);

                        // Transformation in 3D
                        work.SendTransMatrix(ref TM, 0, 1);
                        // The marker, saved to meshes\R.stl and added to the scene, is moved by
                        // the work's matrix so it follows the work's placement; a 50 ms pause
                        // comes before the snapshot.
                        World3D.Instance.Transform3DID(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID, TM);

                        // Pause 
                        MW_Shell.apiSleep(50);

                        // Bild machen mit Dateiname
                        Viewer.SaveToBitmap(Minidiator.Send("MainGetMainVisualizer", null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, JobFolName + "\\Pvs_CK_W" + Format.fctAddZeros(W.ToString(), 2) + "_C" + Format.fctAddZeros(c.ToString(), 2) + ".png");


                        // Marker in 3D löschen
                        World3D.Instance.Remove3DID(Minidiator.Send("MainGetMainSimulator", null) as MeldeRix.CNCSim.Simulator, ID);

                    }
                }
            }
            // Restores perspective 0 for the current material.
            World3D.Instance.SetStandardPerspective(Minidiator.Send("MainGetMainVisualizer", null) as MeldeRix.CNCSimVisualization.SimulatorVisualizer, 0, Nesting.GetMaterialID(-1, true));
        }

        /// <summary>
        /// Writes the work order to Wl.bin and the block list to Dl.bin in Folname, in the layout
        /// ReadLists reads. Work indexes are shifted down by CWIOffset, and DLs' WIndex values are
        /// changed in place, so the caller's array holds the shifted values afterwards.
        /// </summary>
        private static void SaveLists(string Folname, ref short[] WL, ref MillFileSet[] DLs)
        {
            short I, Z;
            var cntForWorks = GlobalV.Mp.CountWorks();
            var WLV = new short[cntForWorks + 1];

            // WLV[i] is 1 for each work whose Nest_MMill is above 1; these are the works CWIOffset
            // takes out of the numbering.
            for (I = 1; I < WLV.Length; I++)
            {
                if (Convert.ToInt32(GlobalV.Mp.SendWork(I).GetParameter(WorkConstants.Nest_MMill)) > 1)
                {
                    WLV[I] = 1;
                }
                else
                {
                    WLV[I] = 0;
                }
            }



            // Layout: an Int16 count, then one shifted Int16 work index per entry, slot 0 not
            // written. If only work 2 has Nest_MMill above 1, work 4 is written as 3 and work 1 as
            // 1.
            using (BinaryWriter bw = new BinaryWriter(System.IO.File.Open(Folname + "\\Wl.bin", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                I = System.Convert.ToInt16(WL.Length - 1);

                bw.Write(I);
                for (I = 1; I < WL.Length; I++)
                {
                    Z = (short)(WL[I] - Mill.CWIOffset(WL[I], WLV));
                    bw.Write(Z);
                }
            }


            // Layout: an Int16 count, then per row WNr, WIndex, TNr, TIndex as Int16, Side as a
            // byte and BIndex as Int16, 11 bytes in all; ReadLists has to keep this order.
            using (BinaryWriter bw = new BinaryWriter(System.IO.File.Open(Folname + "\\Dl.bin", FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)))
            {
                I = System.Convert.ToInt16(DLs.Length - 1);

                bw.Write(I);
                for (I = 1; I < DLs.Length; I++)
                {
                    DLs[I].WIndex = (short)(DLs[I].WIndex - Mill.CWIOffset(DLs[I].WIndex, WLV));
                    bw.Write(DLs[I].WNr);
                    bw.Write(DLs[I].WIndex);
                    bw.Write(DLs[I].TNr);
                    bw.Write(DLs[I].TIndex);
                    bw.Write(DLs[I].Side);
                    bw.Write(DLs[I].BIndex);
                }
            }
        }

        /// <summary>
        /// Counts the flagged works from 1 up to Wi inclusive. With WLV {0, 0, 1, 0, 1}, Wi 1 gives
        /// 0, Wi 2 gives 1 and Wi 4 gives 2. Wi must not exceed WLV.Length - 1.
        /// </summary>
        private static short CWIOffset(short Wi, short[] WLV)
        {
            short res = 0;
            for (short I = 1; I <= Wi; I++)
            {
                res = (short)(res + WLV[I]);
            }
            return res;
        }

        /// <summary>
        /// Reads the two files SaveLists wrote, in the same field order, into a new WL and DLs with
        /// slot 0 left default; the work indexes read are the shifted ones.
        /// </summary>
        private static void ReadLists(string Folname, ref int[] WL, ref MillFileSet[] DLs)
        {

            short Z = 0;
            using (BinaryReader bw = new BinaryReader(System.IO.File.Open(Folname + "\\Wl.bin", FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read)))
            {
                bw.BaseStream.Seek(0, SeekOrigin.Begin);
                Z = System.Convert.ToInt16(bw.ReadInt16());
                WL = new int[Z + 1];
                for (Z = 1; Z < WL.Length; Z++)
                {
                    WL[Z] = System.Convert.ToInt16(bw.ReadInt16());
                }
            }

            using (BinaryReader bw = new BinaryReader(System.IO.File.Open(Folname + "\\Dl.bin", FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read)))
            {
                bw.BaseStream.Seek(0, SeekOrigin.Begin);
                Z = System.Convert.ToInt16(bw.ReadInt16());
                DLs = new MillFileSet[Z + 1];
                for (Z = 1; Z < DLs.Length; Z++)
                {
                    DLs[Z].WNr = Convert.ToInt16(bw.ReadInt16());
                    DLs[Z].WIndex = Convert.ToInt16(bw.ReadInt16());
                    DLs[Z].TNr = Convert.ToInt16(bw.ReadInt16());
                    DLs[Z].TIndex = Convert.ToInt16(bw.ReadInt16());
                    DLs[Z].Side = Convert.ToByte(bw.ReadByte());
                    DLs[Z].BIndex = Convert.ToInt16(bw.ReadInt16());
                }
            }
        }

        /// <summary>
        /// Runs the toolpath calculation for job folder 0. When MWcalc returns 0 it logs the error,
        /// removes the work directory and returns early, so no protocol or timing is written; when
        /// MWcalc throws it logs the error and returns early as well.
        /// </summary>
        public static void MillFunc(MP Pr, ILicenseService licenseService)
        {
            int[] WL = null;
            MillFileSet[] DLs = null;

            // Calculation state is reset before each run: the start time used for the CTm entry,
            // the tool, side 2, both axis positions and the reduced roughing flag.
            mCNC.TimeOfStart = DateTime.Now;
            mCNC.Tool = 0;
            mCNC.VS = 0;
            mGS.mSide = 2;
            mCNC.MP.Ax[1] = 0;
            mCNC.MP.Ax[2] = 0;
            mGS.ReducedRoughHeight = 0;

            string JobFolder = Pr.GetCNCFolder(0, null);
            Main.DCCP(JobFolder, "START");
            Main.DCCP(JobFolder, "App: " + DentalCAM.Utils.ApplicationInfo.GetDentalCAMPath());
            Main.DCCP(JobFolder, "Baureihe: " + GlobalV.S[(short)HK.Set.Series].GetVal()?.ToString() + " (" + OEM.Instance.OEMDatabase.OEMName_Engine(Convert.ToInt16(GlobalV.S[(short)HK.Set.Series].GetVal())) + ")");
            Main.DCCP(JobFolder, "Post: " + EngineSets.GetPostProcessName());

            StegUtils.SetNestingInBarview();

            // 5-axis work is enabled for this run only when the material uses it.
            if (Material.Ax5Used() == 1)
            {
                mGS.Ax5Able = 1;
            }
            else
            {
                mGS.Ax5Able = 0;
            }
            mGS.BindexRegenerateRestblank = 0;

            // Blocks are loaded for the material of the active shape, whereas GenJob loads them
            // for the current material.
            FP.GetFB(Nesting.GetMaterialID(Nesting.GetBlank().ActiveShapeIndex, true), 1);
            Tools.GetTools();

            // Lists and protocol come from CNC folder 0, the first job's folder, so this call
            // calculates that job.
            ReadLists(Pr.GetCNCFolder(0, null), ref WL, ref DLs);
            Transfer.ReadProtocol(Pr.GetCNCFolder(0, null));

            // The calculation directory is created when missing and deleted again after a
            // successful run or a 0 result.
            if (!Directory.Exists(MW_DataGen.GetMWDir()))
            {
                Directory.CreateDirectory(MW_DataGen.GetMWDir());
            }

            try
            {
                if (MW_DataGen.MWcalc(ref Pr, ref DLs, Convert.ToInt16(WL.Length - 1), ref WL, licenseService) == 0)
                {
                    Main.DCCP(JobFolder, "Error: An error occurred while executing MWcalc.");
                    ExternUI.Instance.ExocadsErrorLog("Error: An error occurred while calculating MWcalc.");
                    Transfer.KillFolder(MW_DataGen.GetMWDir());
                    return;
                }
            }
            catch (Exception ex)
            {
                Main.DCCP(JobFolder, "Error: " + ex.Message);
                ExternUI.Instance.ExocadsErrorLog("Error: " + ex.Message);
                return;
            }

            // For each work in list order the residual-material STL protocol is written with its
            // 1-based position and the calculated job folder GenJob stored on the blank.
            for (short W = 1; W < WL.Length; W++)
            {
                Work work = Pr.SendWork((short)WL[W]);
                ResidualMaterialColorDisplayer.STLProt(ref work, W, Nesting.GetUserBlankID(), Pr.GetCNCFolder(0, null), Nesting.GetBlank().CurrentCalculatedJobFolderAbsolute);
            }

            // TOE records the end time of the calculation.
            Transfer.AddCalculatedSegments("TOE=" + DateTime.Now.ToString(), Pr);

            // For ExternUI_Type() 2 the simulation mesh is copied next to the original file, the
            // NC and apt outputs lose their leading underscore, and Main.Protocol is called with
            // the stop_stlpathcalc path.
            if (ExternUI.Instance.ExternUI_Type() == 2)
            {
                string SimulationFile = MW_DataGen.GetMWDir() + "Input1\\FT.stl";
                string OriginalPath = Main.GetPathBS(ExternUI.Instance.ExternUI_OriginalFilePath(), 1);
                if (File.Exists(SimulationFile))
                {
                    File.Copy(SimulationFile, OriginalPath + "Reco_1\\simulation.stl");
                    File.Copy(SimulationFile, OriginalPath + "simulation.stl");
                }

                if (File.Exists(OriginalPath + "_" + ExternUI.Instance.ExternUI_ProjectName() + ".NC"))
                {
                    File.Move(OriginalPath + "_" + ExternUI.Instance.ExternUI_ProjectName() + ".NC", OriginalPath + ExternUI.Instance.ExternUI_ProjectName() + ".NC");
                }

                if (File.Exists(OriginalPath + "_" + ExternUI.Instance.ExternUI_ProjectName() + ".apt"))
                {
                    File.Move(OriginalPath + "_" + ExternUI.Instance.ExternUI_ProjectName() + ".apt", OriginalPath + ExternUI.Instance.ExternUI_ProjectName() + ".apt");
                }

                Main.Protocol("", ExternUI.Instance.ExternUI_OriginalFilePath() + "\\stop_stlpathcalc");
            }

            Transfer.KillFolder(MW_DataGen.GetMWDir());
            // Progress 1 deletes CAMprog.txt rather than writing it.
            SaveProgress(1, Pr.GetCNCFolder(0, null) + "\\CAMprog.txt");
            Main.DCCP(JobFolder, "END");

            // The OA date difference is in days, so ×24×60 gives minutes: 90 seconds is about
            // 0.00104 days, or 1.5 minutes, which Math.Round makes 2 because it rounds halves to
            // even.
            DateTime CalcTime = DateTime.FromOADate(DateTime.Now.ToOADate() - mCNC.TimeOfStart.ToOADate());
            Transfer.AddCalculatedSegments("CTm=" + Math.Round(CalcTime.ToOADate() * 24 * 60, 0).ToString(), Pr);
        }

        /// <summary>
        /// progress is a fraction; 1 deletes the file, any other value writes the rounded percent.
        /// Values above 0 also update the job progress, with a rounded 0 raised to 1: 0.004 is 0.4
        /// %, rounds to 0, so 1 is sent. With ExternUI_Type() 2 the percent is also written as
        /// ProgressBar:NN% to allnc_progress.txt. Exceptions while writing are traced, not
        /// rethrown.
        /// </summary>
        public static void SaveProgress(float progress, string fileName = "")
        {
            if (string.IsNullOrEmpty(fileName))
            {
                // Without a file name the first job's folder is used.
                fileName = GlobalV.Mp.GetCNCFolder(0, null) + "\\CAMprog.txt";
            }

            if (progress == 1)
            {
                Transfer.KillFile(fileName);
                return;
            }

            try
            {
                using (StreamWriter writer = IOStreamHelper.CreateWriter(fileName, FileShare.None))
                {
                    writer.WriteLine(Math.Round((double)(progress * 100f), 0));
                }

                if (progress > 0)
                {
                    short Percent = (short)Math.Round((double)(progress * 100f), 0);
                    if (Percent == 0)
                    {
                        Transfer.WriteJobProgress(1);
                    }
                    else
                    {
                        Transfer.WriteJobProgress(Percent);
                    }
                }

                if (ExternUI.Instance.ExternUI_Type() == 2)
                {
                    fileName = ExternUI.Instance.ExternUI_OriginalFilePath() + "\\allnc_progress.txt";
                    using (StreamWriter writer = IOStreamHelper.CreateWriter(fileName, FileShare.None))
                    {
                        writer.WriteLine("ProgressBar:" + Math.Round((double)(progress * 100f), 0).ToString() + "%");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Counts rows with WNr above 0, which leaves out row 0 and the tool-change markers of a
        /// sorted list, and writes the count to CamCycles.txt, or fileName, in the current job's
        /// folder. Nothing is written when the folder is missing, and exceptions are dropped
        /// without a trace.
        /// </summary>
        public static void WriteNumberOfCycles(MillFileSet[] cycles, string fileName = null)
        {
            try
            {
                int Count = 0;
                for (int I = 0; I < cycles.Length; I++)
                {
                    if (cycles[I].WNr > 0)
                    {
                        Count++;
                    }
                }

                string Folder = GlobalV.Mp.GetCNCFolder(mGS.ProtDiskJobCount - 1, null);
                if (Directory.Exists(Folder))
                {
                    fileName = fileName ?? "CamCycles.txt";
                    IOStreamHelper.WriteAllText(Path.Combine(Folder, fileName), Count.ToString());
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts changes of TIndex from row 1 on; LastTool starts at -1, so the first row counts.
        /// For TIndex 3, 3, 5, 3 the count is 3. Writes to ToolChanges.txt or fileName in the
        /// current job's folder if it exists; exceptions are traced.
        /// </summary>
        public static void WriteNumberOfToolChanges(MillFileSet[] cycles, string fileName = null)
        {
            try
            {
                int Count = 0;
                int LastTool = -1;
                foreach (MillFileSet cycle in cycles.Skip(1))
                {
                    if (cycle.TIndex != LastTool)
                    {
                        Count++;
                        LastTool = cycle.TIndex;
                    }
                }

                string Folder = GlobalV.Mp.GetCNCFolder(mGS.ProtDiskJobCount - 1, null);
                if (Directory.Exists(Folder))
                {
                    fileName = fileName ?? "ToolChanges.txt";
                    IOStreamHelper.WriteAllText(Path.Combine(Folder, fileName), Count.ToString());
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Fills fL, 1-based and sized CountWorkToMill() + 1, with the milling order. Unless a
        /// crescent holder setting applies, the work with the smallest C_Surface goes first; the
        /// others follow by rising GetLinkestDist, ties going to the lower position. Without a
        /// holder, surfaces 30, 10, 20 and distances 5, 2, 9 give the order 2, 1, 3.
        /// </summary>
        public static void GetWorkFollowUpList(ref MP Pr, ref short[] fL)
        {
            Work work = null;
            byte AltTool1 = 0, AltTool2 = 0, AltTool3 = 0, AltTool4 = 0, AltTool5 = 0, AltTool6 = 0, AltTool7 = 0;
            Blank blank = Nesting.GetBlank();
            List<Blank.Shape> shapes = blank.GetShapes();
            short WorkCount = Pr.CountWorkToMill();
            double[] Dist = new double[WorkCount + 1];
            byte[] Done = new byte[WorkCount + 1];
            short[] WorkIdx = new short[WorkCount + 1];
            fL = new short[WorkCount + 1];
            short Found = 0;
            short Best = 0;
            short Pos = 0;

            // Works with Nest_MMill 1 are taken; for block materials only those whose
            // reference-point shape has a material mapped to a set containing ActiveShapeIndex +
            // 1, the shape GenJob chose for this job.
            for (short W = 1; W <= Pr.CountWorks(); W++)
            {
                work = Pr.SendWork(W);
                if (Convert.ToInt32(work.GetParameter(WorkConstants.Nest_MMill)) == 1)
                {
                    if (Material.GetMaterialShape(Nesting.GetMaterialID(-1, true)) == ParameterAddresses.CAMMaterialShape.Block)
                    {
                        int RefPoint = Convert.ToInt32(work.GetParameter(WorkConstants.ReferencePoint));
                        // ReferencePoint is 1-based, so shape RefPoint - 1 is read; the map comes
                        // from GenerateMaterialToReferencePointMap in GenJob.
                        if (GlobalV.Mp.MaterialToReferencePointBlockMap[shapes[RefPoint - 1].MaterialID].Contains(blank.ActiveShapeIndex + 1))
                        {
                            Found++;
                            WorkIdx[Found] = W;
                        }
                    }
                    else
                    {
                        Found++;
                        WorkIdx[Found] = W;
                    }
                }
            }

            Material.MaterialHasAlternativeTools(Nesting.GetMaterialID(-1, true), ref AltTool1, ref AltTool2, ref AltTool3, ref AltTool4, ref AltTool5, ref AltTool6, ref AltTool7);

            // A crescent holder applies for engine 4, 5 or 9 when that engine's own setting is 1;
            // for engine 5 the materials 159 and 200 are excluded.
            bool CrescentHolderUsed =
                (Convert.ToInt32(GlobalV.S[(short)HK.Set.CrescentHolder4].GetVal()) == 1 && EngineSets.GetEngineTyp(0) == 4)
                || (Convert.ToInt32(GlobalV.S[(short)HK.Set.CrescentHolder5].GetVal()) == 1 && EngineSets.GetEngineTyp(0) == 5 && Nesting.GetMaterialID(-1, true) != 159 && Nesting.GetMaterialID(-1, true) != 200)
                || (Convert.ToInt32(GlobalV.S[(short)HK.Set.CrescentHolder9].GetVal()) == 1 && EngineSets.GetEngineTyp(0) == 9);

            if (!CrescentHolderUsed)
            {
                // Beginn mit der Arbeit mit der kleinsten Oberfläche
                for (short W = 1; W < WorkIdx.GetLength(0); W++)
                {
                    work = Pr.SendWork(WorkIdx[W]);
                    // Dist[0] serves as the running minimum, and Best 0 makes the first work
                    // accepted whatever its surface.
                    if (Dist[0] > Convert.ToDouble(work.GetParameter(WorkConstants.C_Surface)) || Best == 0)
                    {
                        Dist[0] = Convert.ToDouble(work.GetParameter(WorkConstants.C_Surface));
                        Best = W;
                    }
                }
                Pos = 1;
                fL[Pos] = WorkIdx[Best];
                Done[Best] = 1;
            }

            for (short W = 1; W < WorkIdx.GetLength(0); W++)
            {
                work = Pr.SendWork(WorkIdx[W]);
                // Dist is then overwritten with each work's GetLinkestDist; Dist[0] is not read
                // again.
                Dist[W] = work.GetLinkestDist();
            }

            // Selection sort: each pass takes the undone work with the smallest distance, and the
            // loop ends when Pos reaches WorkCount. With a crescent holder Pos starts at 0, so
            // this loop alone sets the whole order.
            do
            {
                Best = 0;
                for (short W = 1; W <= WorkCount; W++)
                {
                    if (Done[W] == 0)
                    {
                        if (Best == 0)
                        {
                            Best = W;
                        }
                        else if (Dist[Best] > Dist[W])
                        {
                            Best = W;
                        }
                    }
                }
                if (Best > 0)
                {
                    Pos++;
                    fL[Pos] = WorkIdx[Best];
                    Done[Best] = 1;
                }
            } while (Pos != WorkCount);
        }

        /// <summary>
        /// Rasterises one triangle into GD at cell size GridStep: vertices are snapped to cells by
        /// rounding, the edges are drawn into a local grid over the triangle's bounding box, each
        /// column is filled between its outermost edge cells, and every filled cell is merged into
        /// GD with dZ added. Cells outside GD's bounds, or null in GD, are skipped; exceptions are
        /// traced.
        /// </summary>
        public static void SetDfeInGrid(ref tdFe DfE, ref OffsetArray<GridValue> GD, float GridStep, byte IsNoSteg = 0, float dZ = 0, bool notSinterBarConnection = false)
        {
            long YTop, YBottom;
            float MinZ, MaxZ;
            // Example: X 1.26 with GridStep 0.5 is 2.52 and rounds to cell 3; halves round to
            // even, so X 1.25 gives 2.5 and cell 2.
            long X1 = (long)Math.Round((double)(DfE.Point1X / GridStep));
            long Y1 = (long)Math.Round((double)(DfE.Point1Y / GridStep));
            long X2 = (long)Math.Round((double)(DfE.Point2X / GridStep));
            long Y2 = (long)Math.Round((double)(DfE.Point2Y / GridStep));
            long X3 = (long)Math.Round((double)(DfE.Point3X / GridStep));
            long Y3 = (long)Math.Round((double)(DfE.Point3Y / GridStep));

            long XMin = X1;
            long XMax = X1;
            if (X2 < XMin) XMin = X2;
            if (X3 < XMin) XMin = X3;
            if (X2 > XMax) XMax = X2;
            if (X3 > XMax) XMax = X3;

            long YMin = Y1;
            long YMax = Y1;
            if (Y2 < YMin) YMin = Y2;
            if (Y3 < YMin) YMin = Y3;
            if (Y2 > YMax) YMax = Y2;
            if (Y3 > YMax) YMax = Y3;

            // The bounding box origin is kept in the class fields as well as used here.
            mXs = XMin;
            mYs = YMin;

            MaxZ = DfE.Point1Z;
            MinZ = DfE.Point1Z;
            if (DfE.Point2Z > MaxZ) MaxZ = DfE.Point2Z;
            if (DfE.Point3Z > MaxZ) MaxZ = DfE.Point3Z;
            if (DfE.Point2Z < MinZ) MinZ = DfE.Point2Z;
            if (DfE.Point3Z < MinZ) MinZ = DfE.Point3Z;

            try
            {
                // The local grid covers only the bounding box, and each cell gets a new GridValue,
                // so HasValue starts at 0 everywhere.
                OffsetArray<GridValue> Grid = new OffsetArray<GridValue>(XMin, XMax, YMin, YMax);
                for (long x = XMin; x <= XMax; x++)
                {
                    for (long y = YMin; y <= YMax; y++)
                    {
                        Grid[x, y] = new GridValue();
                    }
                }

                // Kanten des Dreiecks eintragen
                float Z1 = DfE.Point1Z;
                float Z2 = DfE.Point2Z;
                float Z3 = DfE.Point3Z;
                float EdgeMaxZ = MaxZ;
                float EdgeMinZ = MinZ;
                // FillG clamps edge heights to the triangle's own Z range; Side 0 of the local
                // grid records which cells an edge touched.
                FillG(ref Grid, 0, ref X1, ref X2, ref Y1, ref Y2, ref Z1, ref Z2, ref IsNoSteg, ref EdgeMaxZ, ref EdgeMinZ);
                FillG(ref Grid, 0, ref X2, ref X3, ref Y2, ref Y3, ref Z2, ref Z3, ref IsNoSteg, ref EdgeMaxZ, ref EdgeMinZ);
                FillG(ref Grid, 0, ref X1, ref X3, ref Y1, ref Y3, ref Z1, ref Z3, ref IsNoSteg, ref EdgeMaxZ, ref EdgeMinZ);

                // Fläche zwischen den Kanten füllen
                for (long x = XMin; x <= XMax; x++)
                {
                    // For each column the first and last marked cells are found; if a column has
                    // none, YTop ends at YMax + 1 and YBottom at YMin - 1, the difference is
                    // negative and nothing is filled.
                    for (YTop = YMin; YTop <= YMax; YTop++)
                    {
                        if (Grid[x, YTop].Side[0].HasValue == 1)
                        {
                            break;
                        }
                    }
                    for (YBottom = YMax; YBottom >= YMin; YBottom--)
                    {
                        if (Grid[x, YBottom].Side[0].HasValue == 1)
                        {
                            break;
                        }
                    }
                    // Only gaps of more than one cell are filled; two neighbouring edge cells
                    // already hold values.
                    if (YBottom - YTop > 1)
                    {
                        float FillMaxZ = MaxZ;
                        float FillMinZ = MinZ;
                        FillV(ref Grid, 0, (int)x, (int)YTop, (int)YBottom, ref Grid[x, YTop].Side[0].Z, ref Grid[x, YBottom].Side[0].Z, ref IsNoSteg, ref FillMaxZ, ref FillMinZ);
                    }
                }

                int LowX = GD.GetLowerBound(0);
                int LowY = GD.GetLowerBound(1);
                int HighX = GD.GetUpperBound(0);
                int HighY = GD.GetUpperBound(1);
                for (long x = XMin; x <= XMax; x++)
                {
                    for (long y = YMin; y <= YMax; y++)
                    {
                        // SetGV writes both sides of a GD cell on each call, Side 0 keeping the
                        // highest and Side 1 the lowest Z, with the triangle's Color stored in
                        // Style.
                        for (byte Side = 0; Side <= 1; Side++)
                        {
                            if (Grid[x, y].Side[0].HasValue == 1)
                            {
                                float Z = Grid[x, y].Side[0].Z + dZ;
                                // The local grid is indexed in absolute cells, so these checks
                                // keep writes inside GD's own bounds.
                                if (x >= LowX && x <= HighX && y >= LowY && y <= HighY && GD[x, y] != null)
                                {
                                    SetGV(ref GD, (int)x, (int)y, Side, ref Z, ref IsNoSteg, DfE.Color);
                                    GD[x, y].notSinterBarConnection = notSinterBarConnection;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        /// <summary>
        /// Fills column x from Y1 to Y2 inclusive, interpolating Z linearly and clamping it to
        /// minZ..maxZ. Example: Y1 2, Y2 6, Z1 1, Z2 3 give slope 0.5, so cell 4 gets 2. Equal ends
        /// write a single cell; Style is always 0 here.
        /// </summary>
        private static void FillV(ref OffsetArray<GridValue> GD, byte Side, int x, int Y1, int Y2, ref float Z1, ref float Z2, ref byte IsNoBar, ref float maxZ, ref float minZ)
        {
            short Step;
            if (Y1 < Y2)
            {
                Step = 1;
            }
            else
            {
                Step = -1;
            }

            if (Y1 == Y2)
            {
                SetGV(ref GD, x, Y1, Side, ref Z1, ref IsNoBar, 0);
                return;
            }

            float Slope = (Z2 - Z1) / (Y2 - Y1);
            int Y = Y1;
            while (Step >= 0 ? Y <= Y2 : Y >= Y2)
            {
                float Z = Z1 + (Y - Y1) * Slope;
                if (Z > maxZ)
                {
                    Z = maxZ;
                }
                if (Z < minZ)
                {
                    Z = minZ;
                }
                SetGV(ref GD, x, Y, Side, ref Z, ref IsNoBar, 0);
                Y += Step;
            }
        }

        /// <summary>
        /// Draws the edge from (X1, Y1) to (X2, Y2) one cell at a time along X, rounding Y and
        /// interpolating and clamping Z. From X 0 to 4 and Y 0 to 2, SlopeY is 0.5: X 1 gives Y
        /// 0.5, rounded to 0, and X 3 gives 1.5, rounded to 2, since halves round to even. When X1
        /// equals X2 only the start cell is written, and the column fill covers the rest.
        /// </summary>
        private static void FillG(ref OffsetArray<GridValue> GD, byte Side, ref long X1, ref long X2, ref long Y1, ref long Y2, ref float Z1, ref float Z2, ref byte IsNoBar, ref float maxZ, ref float minZ)
        {
            short Step;
            if (X1 < X2)
            {
                Step = 1;
            }
            else
            {
                Step = -1;
            }

            if (X1 == X2)
            {
                SetGV(ref GD, (int)X1, (int)Y1, Side, ref Z1, ref IsNoBar, 0);
                return;
            }

            float SlopeZ = (Z2 - Z1) / (X2 - X1);
            float SlopeY = (float)(Y2 - Y1) / (float)(X2 - X1);
            long X = X1;
            while (Step >= 0 ? X <= X2 : X >= X2)
            {
                long Y = (int)Math.Round(Y1 + (double)(X - X1) * (double)SlopeY);
                float Z = Z1 + (X - X1) * SlopeZ;
                if (Z > maxZ)
                {
                    Z = maxZ;
                }
                if (Z < minZ)
                {
                    Z = minZ;
                }
                SetGV(ref GD, (int)X, (int)Y, Side, ref Z, ref IsNoBar, 0);
                X += Step;
            }
        }

        /// <summary>
        /// Cells that ToolCalc.InRange rejects are ignored. The loop overwrites Side, so both sides
        /// are always written: the first value sets HasValue, Z and, if still 0, NoBar; later
        /// values raise Side 0's Z or lower Side 1's Z. Style is replaced on every call.
        /// </summary>
        private static void SetGV(ref OffsetArray<GridValue> GD, int x, int Y, byte Side, ref float Z, ref byte IsNoBar, short DfEIdentifier = 0)
        {
            if (ToolCalc.InRange(ref GD, x, Y, 0, 0, 0, 0) == 0)
            {
                return;
            }

            for (Side = 0; Side <= 1; Side++)
            {
                GD[x, Y].Side[Side].Style = DfEIdentifier;
                if (GD[x, Y].Side[Side].HasValue == 0)
                {
                    GD[x, Y].Side[Side].HasValue = 1;
                    GD[x, Y].Side[Side].Z = Z;
                    if (GD[x, Y].Side[Side].NoBar == 0)
                    {
                        GD[x, Y].Side[Side].NoBar = IsNoBar;
                    }
                }
                else if (GD[x, Y].Side[Side].Z < Z && Side == 0)
                {
                    GD[x, Y].Side[Side].Z = Z;
                }
                else if (GD[x, Y].Side[Side].Z > Z && Side == 1)
                {
                    GD[x, Y].Side[Side].Z = Z;
                }
            }
        }

        /// <summary>
        /// Builds DL, 1-based with an empty row 0, with one row per work in WL order and per
        /// processing block that work needs. WNr is the position in WL, WIndex the work index, Side
        /// the block angle, TNr the checked station, BIndex the block and TIndex the tool number.
        /// Use passes through a chain of rules where later rules can override earlier ones, so
        /// their order matters; mGS.ProtDiskJobCount selects job-specific blocks.
        /// </summary>
        public static void GetFileFollowUpList(MP Pr, short[] WL, ref MillFileSet[] DL)
        {
            object[] Execute = null;
            byte AltTool1 = 0, AltTool2 = 0, AltTool3 = 0, AltTool4 = 0, AltTool5 = 0, AltTool6 = 0, AltTool7 = 0;
            byte[] Drillings = null;
            DL = new MillFileSet[1];

            byte ShapeIndex = Nesting.GetBlank().ActiveShapeIndex;
            int MaterialID = Nesting.GetShapes()[ShapeIndex].MaterialID;
            Material.MaterialHasAlternativeTools(MaterialID, ref AltTool1, ref AltTool2, ref AltTool3, ref AltTool4, ref AltTool5, ref AltTool6, ref AltTool7);

            short MaterialIndex = Material.GetMaterialIndex(MaterialID, -1);
            string JobFolder = Pr.GetCNCFolder(mGS.ProtDiskJobCount - 1, Nesting.GetBlank().DeletedShapesPrefixSum);
            Main.DCCP(JobFolder, "FileList");
            Main.DCCP(JobFolder, "AnzB:" + FP.NumProcessing().ToString());

            // SpecialMaterial exempts materials 106, 137 and 138 from the disc-milling station
            // rules below.
            byte SpecialMaterial = 0;
            if (Nesting.GetMaterialID(-1, true) == 106)
            {
                SpecialMaterial = 1;
            }
            if (Nesting.GetMaterialID(-1, true) == 137)
            {
                SpecialMaterial = 1;
            }
            if (Nesting.GetMaterialID(-1, true) == 138)
            {
                SpecialMaterial = 1;
            }

            for (short W = 1; W < WL.GetLength(0); W++)
            {
                Work work = Pr.SendWork(WL[W]);
                float CClampPointX;
                // HasCClampPoint is true when MinCClampPointX parses as a float; several 0.6 and
                // 0.3 mm rules use it to force a block on.
                bool HasCClampPoint = float.TryParse(work.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out CClampPointX);

                // The parameter sets follow the work's quality and indication type, so FP's blocks
                // are read again for each work.
                FP.SetParaSets(Convert.ToInt16(work.GetParameter(WorkConstants.Imp_Quality)), Convert.ToInt32(work.GetParameter(WorkConstants.Imp_IndicationType)));
                Main.DCCP(JobFolder, "Paraset: Q:" + work.GetParameter(WorkConstants.Imp_Quality)?.ToString() + " T:" + work.GetParameter(WorkConstants.Imp_IndicationType)?.ToString());

                for (short B = 1; B <= FP.NumProcessing(); B++)
                {
                    FB fb = FP.SendFB(B);
                    fb.GetParameterAray(HK.FbMW.X_Execute, ref Execute);
                    byte Use = 0;

                    string FBName = fb.GetParameter(HK.FbMW.X_FBName).ToString();
                    string Station = fb.GetParameter(HK.FbMW.X_WZGStation).ToString();
                    // The station number is the last character of X_WZGStation; a value ending in
                    // 5 gives station 5.
                    int StationNr = Convert.ToInt32(Station.Substring(Station.Length - 1, 1));
                    int FBTyp = Convert.ToInt32(fb.GetParameter(HK.FbMW.X_Typ));

                    // IOP materials: blocks ending _IVOS0 run in every job, _IVOS1 only in job 1
                    // and _IVOS2 in later jobs. Any block is dropped when Execute[0] is null,
                    // empty or 0, and stations 3 and 6 also need their occlusal tool selected.
                    if (Material.MaterialIsIOP((short)MaterialID) == 1)
                    {
                        if (FBName.Substring(FBName.Length - 6, 6) == "_IVOS0")
                        {
                            Use = 1;
                        }
                        else if (mGS.ProtDiskJobCount == 1)
                        {
                            if (FBName.Substring(FBName.Length - 6, 6) == "_IVOS1")
                            {
                                Use = 1;
                            }
                        }
                        else if (FBName.Substring(FBName.Length - 6, 6) == "_IVOS2")
                        {
                            Use = 1;
                        }

                        int ExecuteAll = Execute[0] == null || Execute[0].ToString() == "" ? 0 : Convert.ToInt32(Execute[0]);
                        if (ExecuteAll == 0)
                        {
                            Use = 0;
                        }

                        if (StationNr == 3 && Material.IsOcclusalSurfacesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                        {
                            Use = 0;
                        }
                        if (StationNr == 6 && Material.IsOcclusalSurfacesToolSelected_0_3mm(work, MaterialIndex) == 0)
                        {
                            Use = 0;
                        }
                    }
                    else
                    {
                        // Other materials start from the execute flags: Execute[0] turns a block
                        // on for every work, Execute[IndicationType + 1] only for this indication
                        // type.
                        int IndicationType = Convert.ToInt32(work.GetParameter(WorkConstants.Imp_IndicationType));
                        int ExecuteAll = Execute[0] == null || Execute[0].ToString() == "" ? 0 : Convert.ToInt32(Execute[0]);
                        int ExecuteType = Execute[IndicationType + 1] == null || Execute[IndicationType + 1].ToString() == "" ? 0 : Convert.ToInt32(Execute[IndicationType + 1]);
                        if (ExecuteAll == 1 || ExecuteType == 1)
                        {
                            Use = 1;
                            Main.DCCP(JobFolder, "Check B" + B.ToString());
                        }

                        // Blocks ending _HB are dropped when the blank height is below 13.
                        if (FBName != "" && FBName.Substring(FBName.Length - 3, 3) == "_HB" && Nesting.GetHeight() < 13)
                        {
                            Use = 0;
                        }

                        if (Material.NewGrindingStrategy(MaterialID) == 1 && Material.RoughGrindingOnesided(Nesting.GetHeight(), Material.GetMaterialIndex(MaterialID, -1)) == 1 && FBName == "Z26_0")
                        {
                            Use = 0;
                            Main.DCCP(JobFolder, "1");
                        }

                        // Blocks containing ModX need both the Ax5SimLimit setting and engine
                        // support for the 5-axis limit.
                        if (Convert.ToInt32(GlobalV.S[(short)HK.Set.Ax5SimLimit].GetVal()) == 0 || !EngineSets.EngineAllows5AxLimit(0))
                        {
                            if (FBName.Contains("ModX"))
                            {
                                Use = 0;
                            }
                        }

                        // R05_BNG_180 runs only with the 0.5 mm drilling tool selected and at
                        // least one drilling; R16_BNG_180 needs drillings and GlobalV.MyComputer
                        // 1.
                        if (FBName == "R05_BNG_180")
                        {
                            Use = 0;
                            Main.DCCP(JobFolder, "2");
                            if (Material.IsDrillingSurfacesToolSelected_0_5mm(work) == 1 && Convert.ToInt32(work.GetParameter(WorkConstants.C_NumDrillings)) > 0)
                            {
                                Use = 1;
                            }
                        }

                        if (FBName == "R16_BNG_180")
                        {
                            Use = 0;
                            if (Convert.ToInt32(work.GetParameter(WorkConstants.C_NumDrillings)) > 0 && GlobalV.MyComputer == 1)
                            {
                                Use = 1;
                            }
                        }

                        // For disc-milling strategies station 5 needs the 2.5 mm roughing tool
                        // unless the OEM id is 29 or the disk check is nonzero, and type-0 blocks
                        // on station 1 are dropped when that tool is selected.
                        if (SpecialMaterial == 0 && Material.GetStrategieTyp(Material.GetMaterialIndex(MaterialID, -1)) == ParameterAddresses.CAMStrategyType.DiscMilling)
                        {
                            if (StationNr == 5 && Material.IsRoughingToolSelected_2_5mm(work, MaterialIndex) == 0 && OEM.Instance.OEMID() != 29 && Caldefen.IsCaldefenDisk(0) == 0)
                            {
                                Use = 0;
                            }
                            if (StationNr == 1 && FBTyp == 0 && Material.IsRoughingToolSelected_2_5mm(work, MaterialIndex) == 1)
                            {
                                Use = 0;
                            }
                        }

                        // Drilling types 4 and 5 need at least one drilling at the block's angle.
                        if (FBTyp == 4 || FBTyp == 5)
                        {
                            if (MW_DataGen.GetNumDrillings(ref work, Convert.ToByte(fb.GetParameter(HK.FbMW.X_Angle)), ref Drillings, "") == 0)
                            {
                                Use = 0;
                            }
                        }

                        // Outside OEM 29, the drilling stations follow their tool selections; for
                        // materials 246 and 247 station 3 is turned back on whatever came before.
                        if (OEM.Instance.OEMID() != 29)
                        {
                            if (!Material.MaterialUseGrindingStrategy(MaterialID))
                            {
                                if (FBTyp == 4 || FBTyp == 5)
                                {
                                    if (StationNr == 4 && Material.IsDrillingSurfacesToolSelected_1_2mm(work, MaterialIndex) == 0)
                                    {
                                        Use = 0;
                                    }
                                    if (StationNr == 3 && Material.IsDrillingSurfacesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0 && ExternUI.Instance.ExternUI_Type() == 0)
                                    {
                                        Use = 0;
                                    }
                                    if (StationNr == 3 && (MaterialID == 246 || MaterialID == 247))
                                    {
                                        Use = 1;
                                    }
                                }
                            }
                            else if (FBTyp == 4)
                            {
                                if (StationNr == 7 && Material.IsDrillingSurfacesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                                {
                                    Use = 0;
                                }
                            }
                        }

                        // Outside attachment blocks (_GES_), fitting blocks without remaining
                        // surface are dropped when the work has no fits.
                        if (!FBName.Contains("_GES_"))
                        {
                            double NumFits;
                            double.TryParse(work.GetParameter(WorkConstants.C_NumFits)?.ToString(), out NumFits);
                            if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_Fitting)) == 1 && Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_RemainingSurface)) == 0 && NumFits == 0)
                            {
                                Use = 0;
                            }
                        }

                        // Model-fitting blocks without remaining surface or sinter bar need an
                        // indication type that allows model fitting and the 2.5 mm roughing tool.
                        if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_RemainingSurface)) == 0 && Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_ModelFitting)) == 1 && Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_SinBar)) == 0)
                        {
                            if (FP.CheckTypForModellPassung(Convert.ToInt16(work.GetParameter(WorkConstants.Imp_IndicationType))) == 0)
                            {
                                Use = 0;
                            }
                            if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_ModelFitting)) == 1 && FP.CheckTypForModellPassung(Convert.ToInt16(work.GetParameter(WorkConstants.Imp_IndicationType))) == 1 && Material.IsRoughingToolSelected_2_5mm(work, MaterialIndex) == 0)
                            {
                                Use = 0;
                            }
                        }

                        // Sinter-bar blocks of type 2, and any block whose name contains SinSteg,
                        // are dropped when the work has no sinter bar.
                        if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_M_SinBar)) == 1 && Convert.ToInt32(work.GetParameter(WorkConstants.Nest_SB_On)) == 0 && FBTyp == 2)
                        {
                            Use = 0;
                        }

                        if (FBName.Contains("SinSteg") && Convert.ToInt32(work.GetParameter(WorkConstants.Nest_SB_On)) == 0)
                        {
                            Use = 0;
                        }

                        // The 0.6 mm blocks at 0 and 180 degrees swap roles with the disk check:
                        // normally _0 checks the occlusal tool and _180 the basal one, and the
                        // reverse when the check is nonzero, 5Ax variants included. With
                        // CClampActivate06 set and a clamp point present they are forced on.
                        if (Caldefen.IsCaldefenDisk(0) == 0)
                        {
                            if (FBName == "R06_0" || FBName == "S06_0")
                            {
                                if (Material.GetMSP(MaterialIndex, HK.Set.MS.CClampActivate06) == 1 && HasCClampPoint)
                                {
                                    Use = 1;
                                }
                                else if (Material.IsOcclusalSurfacesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                                {
                                    Use = 0;
                                }
                            }
                            if (FBName == "R06_180" || FBName == "S06_180")
                            {
                                if (Material.GetMSP(MaterialIndex, HK.Set.MS.CClampActivate06) == 1 && HasCClampPoint)
                                {
                                    Use = 1;
                                }
                                else if (Material.IsBasalSurfacesToolSelected_0_6mm(work, MaterialIndex) == 0)
                                {
                                    Use = 0;
                                }
                            }
                        }
                        else
                        {
                            if (FBName == "R06_180" || FBName == "S06_180" || FBName == "R06_180_5Ax")
                            {
                                if (Material.GetMSP(MaterialIndex, HK.Set.MS.CClampActivate06) == 1 && HasCClampPoint)
                                {
                                    Use = 1;
                                }
                                else if (Material.IsOcclusalSurfacesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                                {
                                    Use = 0;
                                }
                            }
                            if (FBName == "R06_0" || FBName == "S06_0" || FBName == "R06_0_5Ax")
                            {
                                if (Material.GetMSP(MaterialIndex, HK.Set.MS.CClampActivate06) == 1 && HasCClampPoint)
                                {
                                    Use = 1;
                                }
                                else if (Material.IsBasalSurfacesToolSelected_0_6mm(work, MaterialIndex) == 0)
                                {
                                    Use = 0;
                                }
                            }
                        }

                        // Each 0.6 mm cavity block needs its own tool selected: cavities, inlays
                        // or veneers.
                        if (FBName == "S06_CAV_180" && Material.IsCavitiesToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                        {
                            Use = 0;
                        }
                        if (FBName == "S06_CAV_INL_180" && Material.IsInlaysToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                        {
                            Use = 0;
                        }
                        if (FBName == "S06_CAV_VEN_180" && Material.IsVeneersToolSelected_0_6mm(work, MaterialIndex, MaterialID) == 0)
                        {
                            Use = 0;
                        }

                        // Attachment blocks need at least one attachment and the tool of their
                        // diameter selected.
                        if (FBName.Contains("_GES_"))
                        {
                            double CountAttachments;
                            double.TryParse(work.GetParameter(WorkConstants.C_CountAttachments)?.ToString(), out CountAttachments);
                            if (CountAttachments == 0)
                            {
                                Use = 0;
                            }
                            if (FBName.Contains("R06_GES_") && Material.IsAttachmentSurfacesToolSelected_0_6mm(work, MaterialIndex) == 0)
                            {
                                Use = 0;
                            }
                            if (FBName.Contains("F12_GES_") && Material.IsAttachmentSurfacesToolSelected_1_2mm(work, MaterialIndex) == 0)
                            {
                                Use = 0;
                            }
                        }

                        // Station 6 is forced on by the 0.3 mm clamp tool with a clamp point, or
                        // else dropped without the 0.3 mm occlusal tool.
                        if (StationNr == 6)
                        {
                            if (Material.IsCClampToolSelected_0_3mm(work) == 1 && HasCClampPoint)
                            {
                                Use = 1;
                            }
                            else if (Material.IsOcclusalSurfacesToolSelected_0_3mm(work, MaterialIndex) == 0)
                            {
                                Use = 0;
                            }
                        }

                        // On a protetic disk, only _PSM blocks are kept in the first job. In later
                        // jobs the _PSM blocks are dropped, and when ProteticDiskOklusal is 0 only
                        // the blocks ending in _PFZ are kept.
                        if (Material.MaterialIsProteticDisk(MaterialID) == 1)
                        {
                            if (mGS.ProtDiskJobCount == 1)
                            {
                                if (FBName.Substring(FBName.Length - 4, 4) != "_PSM")
                                {
                                    Use = 0;
                                }
                            }
                            else
                            {
                                if (FBName.Substring(FBName.Length - 4, 4) == "_PSM")
                                {
                                    Use = 0;
                                }
                                if (Material.GetMSP(MaterialIndex, HK.Set.MS.ProteticDiskOklusal) == 0 && FBName.Substring(FBName.Length - 4, 4) != "_PFZ")
                                {
                                    Use = 0;
                                }
                            }
                        }
                        else if (Material.MaterialIsProteticDentsply(MaterialID) == 1)
                        {
                            if (!FBName.Contains("_PDSFF_"))
                            {
                                if (mGS.ProtDiskJobCount == 1)
                                {
                                    Use = 1;
                                }
                                else
                                {
                                    Use = 0;
                                }
                            }
                            else if (mGS.ProtDiskJobCount == 1)
                            {
                                Use = 0;
                            }
                            else
                            {
                                Use = 1;
                            }
                        }

                        // 5-axis blocks (type 14) stay on only when the work has 5-axis surfaces,
                        // the engine is 5-axis, the indication type and block allow it and, for
                        // _CAVforX_ blocks, the 5-axis limit is enabled and the work has fits.
                        if (FBTyp == 14 && Use == 1)
                        {
                            if (Convert.ToInt32(work.GetParameter(WorkConstants.Imp_HasAx5sf)) == 0)
                            {
                                Use = 0;
                            }
                            if (!EngineSets.Is5AxEngine())
                            {
                                Use = 0;
                            }
                            if (FP.WorkTypeAllow5Ax(Convert.ToInt16(work.GetParameter(WorkConstants.Imp_IndicationType))) == 0)
                            {
                                Use = 0;
                            }
                            if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_5axRelease)) == 0)
                            {
                                Use = 0;
                            }
                            if (FBName.Contains("_CAVforX_"))
                            {
                                if (Convert.ToByte(GlobalV.S[(short)HK.Set.Ax5SimLimit].GetVal()) * Convert.ToByte(EngineSets.EngineAllows5AxLimit(0)) == 0)
                                {
                                    Use = 0;
                                }
                                double NumFits;
                                if (double.TryParse(work.GetParameter(WorkConstants.C_NumFits).ToString(), out NumFits) && NumFits == 0)
                                {
                                    Use = 0;
                                }
                            }
                        }

                        // Fitting blocks (type 3) are dropped when the work has no fits and its
                        // indication type does not allow fitting.
                        if (FBTyp == 3)
                        {
                            double NumFits;
                            if (double.TryParse(work.GetParameter(WorkConstants.C_NumFits)?.ToString(), out NumFits) && NumFits == 0 && FP.CheckTypForPassung(Convert.ToInt16(work.GetParameter(WorkConstants.Imp_IndicationType))) == 0)
                            {
                                Use = 0;
                            }
                        }

                        // Blocks at angle 1 are dropped when the material skips side 1.
                        if (Convert.ToInt32(fb.GetParameter(HK.FbMW.X_Angle)) == 1 && Material.MaterialScipSide1(MaterialID) == 1)
                        {
                            Use = 0;
                        }

                        // The S10 cavity blocks need fits; the SW variant also needs
                        // GetTeleCaviSLW to be nonzero.
                        if (FBName == "S10_CAV_180_SK_SW")
                        {
                            if (Material.GetTeleCaviSLW() == 0 || Convert.ToInt32(work.GetParameter(WorkConstants.C_NumFits)) == 0)
                            {
                                Use = 0;
                            }
                        }
                        else if (FBName == "S10_CAV_180_SK")
                        {
                            double NumFits;
                            if (double.TryParse(work.GetParameter(WorkConstants.C_NumFits)?.ToString(), out NumFits) && NumFits == 0)
                            {
                                Use = 0;
                            }
                            if (Use == 1)
                            {
                                if (FBName.Contains("_BG_") || FBName.Contains("_BNG_"))
                                {
                                    Use = 0;
                                    if (MW_DataGen.GetNumDrillings(ref work, Convert.ToByte(fb.GetParameter(HK.FbMW.X_Angle)), ref Drillings, "") > 0)
                                    {
                                        Use = 1;
                                    }
                                }
                            }
                        }

                        // With a clamp point, clamp blocks (S10/R10 at 0 and 180, or types 27 and
                        // 28) are forced: the 0.6 and 0.3 mm clamp blocks follow their tool
                        // selection and every other one is turned on. Without a clamp point, types
                        // 27 and 28 are off.
                        if (float.TryParse(work.GetParameter(WorkConstants.MinCClampPointX)?.ToString(), out CClampPointX))
                        {
                            if (IsCClampActivated(fb) || FBTyp == 27 || FBTyp == 28)
                            {
                                if (FBName == "S06_C-Clamp" || FBName == "R06_C-Clamp")
                                {
                                    if (Material.IsCClampToolSelected_0_6mm(work) == 1)
                                    {
                                        Use = 1;
                                    }
                                    else
                                    {
                                        Use = 0;
                                    }
                                }
                                else if (FBName == "S03_C-Clamp" || FBName == "R03_C-Clamp")
                                {
                                    if (Material.IsCClampToolSelected_0_3mm(work) == 1)
                                    {
                                        Use = 1;
                                    }
                                    else
                                    {
                                        Use = 0;
                                    }
                                }
                                else
                                {
                                    Use = 1;
                                }
                            }
                        }
                        else if (FBTyp == 27 || FBTyp == 28)
                        {
                            Use = 0;
                        }
                    }

                    // The rules from here on apply to IOP materials as well. Engraving blocks
                    // (type 20) are dropped when the material has an engraving depth above 0 or
                    // the work has no user mark.
                    if (FBTyp == 20)
                    {
                        if (Material.GetMSP(MaterialIndex, HK.Set.MS.EngravingDepth) > 0)
                        {
                            Use = 0;
                        }
                        if (work.GetParameter(WorkConstants.Nest_UserMark) == null || work.GetParameter(WorkConstants.Nest_UserMark).ToString() == "")
                        {
                            Use = 0;
                        }
                    }

                    // Bar-removal block types need the work to have a removable bar of the
                    // matching kind: 2 for types 6 and 7, 1 for type 8.
                    if (FBTyp == 6 || FBTyp == 7)
                    {
                        if (GlobalV.Mp.SendWork(WL[W]).WorkHasRemoveBar(2, Nesting.GetMaterialID(-1, true)) == 0)
                        {
                            Use = 0;
                        }
                    }

                    if (FBTyp == 8 && GlobalV.Mp.SendWork(WL[W]).WorkHasRemoveBar(1, Nesting.GetMaterialID(-1, true)) == 0)
                    {
                        Use = 0;
                    }

                    // The 1.5 mm drilling blocks run only with drillings, the seventh
                    // alternative-tool flag set and the 1.5 mm drilling tool selected.
                    if (FBName == "R15_BNG_0" || FBName == "R15_BNG_180")
                    {
                        Use = 0;
                        if (Convert.ToInt32(work.GetParameter(WorkConstants.C_NumDrillings)) > 0 && AltTool7 == 1 && Material.IsDrillingSurfacesToolSelected_1_5mm(work, MaterialIndex) == 1)
                        {
                            Use = 1;
                        }
                    }

                    Main.DCCP(JobFolder, "Res B" + B.ToString() + ": " + Use.ToString());

                    // Each used block appends a row and grows DL by one; WNr gets the position W,
                    // not the work index.
                    if (Use == 1)
                    {
                        Array.Resize(ref DL, DL.GetLength(0) + 1);
                        int Last = DL.GetUpperBound(0);
                        DL[Last].WNr = W;
                        DL[Last].WIndex = WL[W];
                        DL[Last].Side = Convert.ToByte(fb.GetParameter(HK.FbMW.X_Angle));
                        DL[Last].TNr = Material.CheckToolStationNumber(Convert.ToInt16(fb.GetParameter(HK.FbMW.X_WZGStation)));
                        DL[Last].BIndex = B;
                        DL[Last].TIndex = Convert.ToInt16(fb.GetParameter(HK.FbMW.X_ToolNumber));

                        if (FBName == "S10_CAV_180_SK" || FBName == "S10_CAV_180_SK_SW")
                        {
                            if (Material.GetSpecialToolCavity(MaterialIndex) == 1)
                            {
                                // With the special cavity tool, the tool number is moved to the
                                // same tens group with unit digit 6. For example TNr 23 or 27 gives
                                // 2.3 or 2.7, which floors to 2 and becomes 26.
                                double ToolGroup = DL[Last].TNr / 10d;
                                DL[Last].TNr = (short)(Math.Floor(ToolGroup) * 10d + 6d);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True only for S10_0, S10_180, R10_0 and R10_180.
        /// </summary>
        private static bool IsCClampActivated(FB fB)
        {
            string FBName = fB.GetParameter(HK.FbMW.X_FBName).ToString();
            if (FBName == "S10_0" || FBName == "S10_180" || FBName == "R10_0" || FBName == "R10_180")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reorders DL into DLs so blocks sharing a tool run together, inserting a marker row (WNr
        /// 0, WIndex 0, BIndex the running change number) at every tool change and recording each
        /// change in TL. DL must have at least one entry, which opens the list. With
        /// ToolUsageSequenceIndex 0 all works are mixed; otherwise works run one after another,
        /// each ending with a marker back to DL[1]'s tool.
        /// </summary>
        public static void GetSortedFileFollowUpList(ref short[] WL, ref MillFileSet[] DL, ref MillFileSet[] DLs, ref ToolListSet[] TL)
        {
            short Idx;
            byte PreBlocksOnly = 0;
            short WorkNr;
            short StallCounter = 0;
            short LastCount = 0;
            short SplitBIndex = FP.NumProcessing();

            // SplitBIndex is the first block of type 6, or of type 9 with path style 2, else the
            // last block; blocks before it are the pre blocks taken first in mixed mode.
            for (Idx = 1; Idx <= FP.NumProcessing(); Idx++)
            {
                if (Convert.ToInt32(FP.SendFB(Idx).GetParameter(HK.FbMW.X_Typ)) == 6)
                {
                    SplitBIndex = Idx;
                    break;
                }
                if (Convert.ToInt32(FP.SendFB(Idx).GetParameter(HK.FbMW.X_Typ)) == 9 && Convert.ToInt32(FP.SendFB(Idx).GetParameter(HK.FbMW.X_PathStyle)) == 2)
                {
                    SplitBIndex = Idx;
                    break;
                }
            }

            short[] Used = new short[DL.GetLength(0)];
            DLs = new MillFileSet[DL.GetLength(0) + 1];
            TL = new ToolListSet[2];

            // DLs[1] is the opening marker for DL[1]'s tool and DLs[2] the first real row. Count +
            // ToolChanges is always the last slot written, and DLs grows by one for each later
            // marker.
            DLs[1] = DL[1];
            DLs[1].WIndex = 0;
            DLs[1].WNr = 0;
            DLs[1].BIndex = 1;
            short ToolChanges = 1;
            DLs[2] = DL[1];
            short CurrentTool = DLs[1].TNr;
            byte CurrentSide = DLs[1].Side;
            Used[1] = 1;
            short Count = 1;
            TL[1].TNr = CurrentTool;
            TL[1].TIndex = DL[1].TIndex;

            if (Nesting.GetBlank().ToolUsageSequenceIndex == 0)
            {
                WorkNr = 0;
            }
            else
            {
                WorkNr = 1;
            }

            do
            {
                if (WorkNr == 0)
                {
                    PreBlocksOnly = 1;
                }

                while (true)
                {
                    byte[] Blocked = new byte[WL.GetLength(0)];
                    byte Found = 0;

                    // Alle Bearbeitungen mit dem aktuellen Werkzeug übernehmen
                    for (Idx = 2; Idx < DL.GetLength(0); Idx++)
                    {
                        // Example in mixed mode with one side and only pre blocks, rows (work,
                        // tool) 1:(1,T1) 2:(1,T2) 3:(2,T1) 4:(2,T2): the first scan takes row 3
                        // and blocks both works at their T2 rows, one change to T2 takes rows 2
                        // and 4, giving marker T1, 1, 3, marker T2, 2, 4.
                        if (Used[Idx] == 0 && CurrentTool == DL[Idx].TNr
                            && (CurrentSide == DL[Idx].Side || WorkNr > 0)
                            && Blocked[DL[Idx].WNr] == 0
                            && (DL[Idx].WNr == WorkNr || WorkNr == 0)
                            && (DL[Idx].BIndex < SplitBIndex || PreBlocksOnly == 0))
                        {
                            Used[Idx] = 1;
                            Count++;
                            DLs[Count + ToolChanges] = DL[Idx];
                            Found = 1;
                            continue;
                        }

                        // In mixed mode an unused row that cannot be taken blocks its work for the
                        // rest of the scan, so no row of a work is taken ahead of an earlier
                        // unused one; in per-work mode the scan stops at the first such row of the
                        // current work.
                        if (Used[Idx] == 0 && WorkNr == 0)
                        {
                            Blocked[DL[Idx].WNr] = 1;
                        }
                        else if (DL[Idx].WNr == WorkNr && Used[Idx] == 0)
                        {
                            break;
                        }
                    }

                    bool SkipSameToolSearch = false;
                    // When a pass adds nothing more than twice DL's upper bound times in a row,
                    // the finished and same-tool checks are skipped once and a tool change is
                    // searched for at once.
                    if (LastCount == Count)
                    {
                        StallCounter++;
                        if (StallCounter > DL.GetUpperBound(0) * 2)
                        {
                            StallCounter = 0;
                            SkipSameToolSearch = true;
                        }
                    }
                    else
                    {
                        StallCounter = 0;
                        LastCount = Count;
                    }

                    bool SideSwitched = false;
                    if (!SkipSameToolSearch)
                    {
                        // Returns as soon as every DL row is placed; this path adds no closing
                        // marker.
                        if (Count == DL.GetUpperBound(0))
                        {
                            return;
                        }

                        // Gleiches Werkzeug auf der anderen Seite
                        if (WorkNr == 0)
                        {
                            // In mixed mode the tool is kept and only the side changes while an
                            // unused row with that tool remains.
                            for (Idx = 1; Idx < DL.GetLength(0); Idx++)
                            {
                                if (Used[Idx] == 0 && CurrentTool == DL[Idx].TNr && (DL[Idx].BIndex < SplitBIndex || PreBlocksOnly == 0))
                                {
                                    CurrentSide = DL[Idx].Side;
                                    Found = 1;
                                    SideSwitched = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!SideSwitched)
                    {
                        // Werkzeugwechsel
                        for (Idx = 1; Idx < DL.GetLength(0); Idx++)
                        {
                            // Picks the first unused row with another tool, within the pre-block
                            // and work limits, and appends a TL entry and a marker row for it.
                            if (Used[Idx] == 0 && CurrentTool != DL[Idx].TNr
                                && (DL[Idx].BIndex < SplitBIndex || PreBlocksOnly == 0)
                                && (DL[Idx].WNr == WorkNr || WorkNr == 0))
                            {
                                Found = 1;
                                CurrentSide = DL[Idx].Side;
                                CurrentTool = DL[Idx].TNr;
                                Array.Resize(ref TL, TL.GetLength(0) + 1);
                                TL[TL.GetUpperBound(0)].TNr = CurrentTool;
                                TL[TL.GetUpperBound(0)].TIndex = DL[Idx].TIndex;
                                Array.Resize(ref DLs, DLs.GetLength(0) + 1);
                                ToolChanges++;
                                DLs[Count + ToolChanges].TNr = CurrentTool;
                                DLs[Count + ToolChanges].Side = CurrentSide;
                                DLs[Count + ToolChanges].BIndex = ToolChanges;
                                DLs[Count + ToolChanges].WIndex = 0;
                                DLs[Count + ToolChanges].WNr = 0;
                                DLs[Count + ToolChanges].TIndex = TL[TL.GetUpperBound(0)].TIndex;
                                break;
                            }
                        }

                        // With nothing left in the current scope the inner loop ends; while only
                        // pre blocks were allowed, that limit is lifted instead and the side reset
                        // to 0.
                        if (Found == 0 && PreBlocksOnly == 0)
                        {
                            break;
                        }
                    }

                    if (Found == 0)
                    {
                        PreBlocksOnly = 0;
                        CurrentSide = 0;
                    }
                }

                // Per-work mode moves on to the next work position; every pass ends with a marker
                // back to DL[1]'s tool.
                if (WorkNr > 0)
                {
                    WorkNr++;
                }

                CurrentTool = DL[1].TNr;
                Array.Resize(ref TL, TL.GetLength(0) + 1);
                TL[TL.GetUpperBound(0)].TNr = CurrentTool;
                TL[TL.GetUpperBound(0)].TIndex = DL[1].TIndex;
                Array.Resize(ref DLs, DLs.GetLength(0) + 1);
                ToolChanges++;
                DLs[Count + ToolChanges].TNr = CurrentTool;
                DLs[Count + ToolChanges].Side = CurrentSide;
                DLs[Count + ToolChanges].BIndex = ToolChanges;
                DLs[Count + ToolChanges].WIndex = 0;
                DLs[Count + ToolChanges].WNr = 0;
                DLs[Count + ToolChanges].TIndex = TL[TL.GetUpperBound(0)].TIndex;
            } while (WorkNr != 0 && WorkNr <= WL.GetUpperBound(0));
        }

        /// <summary>
        /// For materials other than the prosthetic disk, shows message 165 once in interactive runs
        /// when a work to mill has a Z indicator other than 3; the dialog result is not used and
        /// the job continues.
        /// </summary>
        private static void CompareSTLAndMaterialHeight()
        {
            if (Material.MaterialIsProteticDisk(Nesting.GetMaterialID(-1, true)) == 0)
            {
                for (short W = 1; W <= GlobalV.Mp.CountWorks(); W++)
                {
                    if (Convert.ToInt32(GlobalV.Mp.SendWork(W).GetParameter(WorkConstants.Nest_MMill)) == 1
                        && Convert.ToInt32(Nesting.GetIndicatorZSdZminToBlank(Convert.ToSingle(GlobalV.Mp.SendWork(W).GetParameter(WorkConstants.Nest_dZminToBlank)))) != 3
                        && ExternUI.Instance.ExternUI_Type() == 0)
                    {
                        string ErrorTxt = string.Empty;
                        MessageWindowLogic.OpenDialog(Language.GEx(165).ToString(), 2, ref ErrorTxt, true);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Calculation state shared across calls; MillFunc resets its tool, axis positions and
        /// start time.
        /// </summary>
        public static CNCStates mCNC = new CNCStates();

        /// <summary>
        /// Shared flags; ProtDiskJobCount is the 1-based job number while GenJob runs and 0 after
        /// it succeeds.
        /// </summary>
        public static GlobalStatusFlags mGS = new GlobalStatusFlags();

        /// <summary>
        /// One row of the block lists and of Dl.bin. In a sorted list, marker rows have WNr and
        /// WIndex 0 and BIndex set to the tool-change count; other rows have WNr as the 1-based
        /// work position and BIndex as the processing-block index.
        /// </summary>
        [Serializable]
        public struct MillFileSet
        {
            public short WNr, WIndex, TNr, TIndex;
            public byte Side;
            public short BIndex;
        }
        public struct GlobalWFlag
        {
            public float AposRad;
        }


        /// <summary>
        /// Process-wide flags shared by the mill code; the ones this class writes are
        /// ProtDiskJobCount, mSide, Ax5Able, BindexRegenerateRestblank and ReducedRoughHeight.
        /// </summary>
        public class GlobalStatusFlags
        {

            public byte CalcMonitor;
            public float GridSize;
            public int[] VSfeld = new int[5];
            public short MMS;
            public byte AirBarrier;
            public float LimitAngleZFeed;
            public float AposRad;
            public short[] BlockList;
            public LoadedWorkFlag LW;
            public Work W;
            public Tool Tool;
            public byte mSide;
            public short ToolIndexRemBar;
            public byte Ax5Able;
            public short[] NumAx5Curves = new short[2];
            public byte GrindedSide;
            public short NumEmptyNCfile;
            public float ZValueCaviHelix;
            public byte[] WVrExpandedUsedSide = new byte[2];
            public byte Side0_ObjectShutterMarker, Side1_ObjectShutterMarker;
            public byte FirstSideFinished;
            public byte[] mDrillCoverAddOn = new byte[2];
            public PremillFlag[] PreMillM = new PremillFlag[7];
            public float FittingMeasurementManKon;
            public short PassKonWNr;
            public float MKR_Range, MKS_Step;
            public float MKC_Runs;
            /// <summary>
            /// A byte, so job numbers must stay below 256.
            /// </summary>
            public byte ProtDiskJobCount;
            public float GrindBarPinCutZ;
            public byte RoughCounter;

            public short BindexBlankManipulation;
            public short BindexRegenerateRestblank;

            public byte HSC_Active_OLD;
            public float[] mVZ = new float[4];
            public byte HasSUH;
            public float[] HSC_Zval = new float[2];
            public byte ReducedRoughHeight;
        }
        public class CNCStates
        {
            /// <summary>
            /// Set at the start of MillFunc and used for its CTm duration.
            /// </summary>
            public DateTime TimeOfStart;
            public short Tool;
            public int VS;
            public MachinePosition MP;
            public CNCStates()
            {
                MP = new MachinePosition();
            }
        }

        /// <summary>
        /// One TL entry per tool change in GetSortedFileFollowUpList: the CAM tool number and the
        /// tool index.
        /// </summary>
        public struct ToolListSet
        {
            public short TNr, TIndex;
        }

        public struct LoadedWorkFlag 
        {
            public float dZ_SideToSide;
           
        }

        public struct PremillFlag
        {
            public float Zstart;
            public float YBrough;
        }


        /// <summary>
        /// Written by SetGV: HasValue marks a cell as set, Z holds the highest (side 0) or lowest
        /// (side 1) height, NoBar takes IsNoBar when the cell first gets a value unless already
        /// nonzero, and Style holds the triangle color.
        /// </summary>
        public struct GridSide
        {
            public float Z;
            public byte HasValue;
            public byte NoBar;
            public byte Marker;
            public float Z_Mat;
            public float NX;
            public float NY;
            public float NZ;
            public short Style;
        }
        /// <summary>Index into GridValue.Side.</summary>
        public enum MillSide { Operating = 0, Opposing = 1 }

        /// <summary>
        /// Two GridSide entries per cell, indexed as MillSide names them.
        /// </summary>
        public class GridValue
        {

            public GridSide[] Side;
            public byte k;
            public float dZSideToSide;
            public bool notSinterBarConnection;


            public GridValue()
            {
                Side = new GridSide[2];
            }

            /// <summary>
            /// Writes the side's Marker, or its HasValue when useMarker is false, as decimal text
            /// with no separator.
            /// </summary>
            public void PrintGridValue(StreamWriter writer, int side, bool useMarker = true)
            {
                if (useMarker)
                {
                    writer.Write(Side[side].Marker);
                }
                else
                {
                    writer.Write(Side[side].HasValue);
                }
            }
        }

    }
}
