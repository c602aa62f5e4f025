/*
 * Builds a job report in Excel through Office interop. It opens the Report.xls template from the
 * application folder, fills the first sheet with blank, material and per-work data, and shows the
 * workbook to the user. PrintNumber draws work numbers onto a copy of the CNC top-view picture.
 * That picture is saved as a bitmap, handed to the main view through the Mediator and embedded in
 * the sheet. Any exception is traced and the report is abandoned.
 */
using DentalCAM.Utils;
using System;
using Unclassified.TxLib;

namespace DentalCAM.ViewModels.Module
{
    using System.Drawing;
    using System.IO;
    using Microsoft.Office.Core;
    using Microsoft.Office.Interop.Excel;
    using Application = Microsoft.Office.Interop.Excel.Application;
    using Font = System.Drawing.Font;

    // ReSharper disable once InconsistentNaming
    // ReSharper disable once IdentifierTypo
    public static class Report
    {
        public static void DoReport(MP Pr, short[] WL)
        {
            try
            {
                StegUtils.SetNestingInBarview();

                string ud = ApplicationInfo.UserDataPath;

                Application excelApp = new ApplicationClass();
                // Without the template, no workbook is opened and the method returns before
                // writing anything.
                if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\Report.xls"))
                {
                    return;
                }

                _Workbook oBook;
                // Workbooks.Add with a path creates a new workbook based on the template, so the
                // template file itself is not changed.
                oBook = excelApp.Workbooks.Add(AppDomain.CurrentDomain.BaseDirectory + "\\Report.xls");

                var worksheetReport = (Worksheet)oBook.Worksheets[1];
                var worksheetSetting = (Worksheet)oBook.Worksheets[2];

                worksheetSetting.Activate();
                worksheetSetting.Cells[2, 3] = 0;

                worksheetReport.Cells[1, 1] = Constants.Appl + @" - " + worksheetReport.Cells[1, 1];

                // The top view is copied to P.png in the user data folder and read back through
                // the Mediator, so the numbers are drawn on the copy and not on the CNC file.
                File.Copy(GlobalV.Mp.GetCNCFolder() + @"\JobPictureTopView.png",
                    Path.Combine(ApplicationInfo.UserDataPath, @"P.png"), true);
                Mediator.Instance.Send("MainSetReportSource", Path.Combine(ApplicationInfo.UserDataPath, @"P.png"));
                var image = System.Drawing.Image.FromFile(Mediator.Instance.Send("MainGetReportSource").ToString());

                // The loop starts at 1, so WL[0] is never reported. Row 3 + i puts the first work
                // in row 4, and its label is the loop index, not the work index.
                for (short i = 1; i < WL.GetLength(0); i++)
                {
                    float x = 0;
                    float y = 0;

                    GlobalV.Mp.SendWork(WL[i]).SendPosForLabel(ref x, ref y);

                    string wnr = i.ToString();

                    PrintNumber(image, x, y, wnr);

                    string tID;
                    short tQuality;
                    int angle;

                    // tQuality holds the indication type and angle holds the quality value; each
                    // goes to the matching FP text lookup.
                    tID = Pr.SendWork(WL[i]).GetParameter(ParameterAddresses.WorkConstants.Imp_STLFileName).ToString();
                    tQuality = Convert.ToInt16(Pr.SendWork(WL[i]).GetParameter(ParameterAddresses.WorkConstants.Imp_IndicationType));
                    angle = Convert.ToInt32(Pr.SendWork(WL[i]).GetParameter(ParameterAddresses.WorkConstants.Imp_Quality));

                    worksheetReport.Cells[3 + i, 5] = wnr;
                    worksheetReport.Cells[3 + i, 6] = tID;
                    worksheetReport.Cells[3 + i, 7] = FP.GetIndicationName(tQuality);
                    worksheetReport.Cells[3 + i, 8] = FP.QualityText(angle);
                }

                // Saving as ReportImage.bmp keeps the numbered image apart from P.png, and the
                // Mediator is pointed at the new file.
                image.Save(Path.Combine(ud, "ReportImage.bmp"));
                Mediator.Instance.Send("MainSetReportSource", Path.Combine(ApplicationInfo.UserDataPath, @"ReportImage.bmp"));

                worksheetReport.Cells[3, 3] = Nesting.GetUserBlankID();
                worksheetReport.Cells[5, 3] = Material.GetMaterialName(
                    Material.GetMaterialIndex(Nesting.GetMaterialID()));
                worksheetReport.Cells[7, 3] = Nesting.GetBlankName();
                worksheetReport.Cells[9, 3] = Nesting.GetHeight();
                worksheetReport.Cells[11, 3] = Mediator.Instance.Send("PropertiesGetLotNumber");
                worksheetReport.Cells[13, 3] = Mediator.Instance.Send("PropertiesGetJobComment");

                worksheetReport.Cells[1, 1] = Constants.Appl + @" - " + Tx.T("Report.Label.Job");
                worksheetReport.Cells[3, 2] = @"ID";
                worksheetReport.Cells[5, 2] = Tx.T("Report.Label.Material");
                worksheetReport.Cells[7, 2] = Tx.T("Report.Label.Blank");
                worksheetReport.Cells[9, 2] = Tx.T("Report.Label.Blank height");

                worksheetReport.Cells[3, 5] = Tx.T("Report.Label.Objects");

                worksheetSetting.Cells[3, 3] = AppDomain.CurrentDomain.BaseDirectory;

                // The height-to-width ratio keeps the picture's proportions. For example, an 800
                // by 600 image gives 0.75, which makes a 500 by 375 shape placed at left 0, top
                // 400. The picture is embedded rather than linked.
                float value = (float)image.Height / image.Width;
                Microsoft.Office.Interop.Excel.Shape shape = worksheetReport.Shapes.AddPicture(Path.Combine(ud, "ReportImage.bmp"), MsoTriState.msoFalse, MsoTriState.msoCTrue, 0, 400, 500, 500 * value);
                shape.LockAspectRatio = MsoTriState.msoCTrue;

                worksheetReport.Activate();

                excelApp.Visible = true;
                // Marking the workbook as saved means Excel does not ask to save it when the user
                // closes it.
                oBook.Saved = true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.TraceException(ex);
            }
        }

        private static void PrintNumber(System.Drawing.Image img, float X, float Y, string Expression)
        {
            // Positions are in material coordinates centred on zero and spanning MaterialWidth on
            // both axes; they are mapped to 0–1, and Y is flipped because image rows grow
            // downward. For example, with width 100, X 0 and Y 25 give 0.5 and 0.25.
            float MaterialWidth = Material.GetStandardImageWide(Nesting.GetMaterialID());

            X = ((X + (MaterialWidth / 2)) / MaterialWidth);
            Y = (1f - ((Y + (MaterialWidth / 2)) / MaterialWidth));

            using (Graphics g = Graphics.FromImage(img))
            {
                Font f = new Font("Arial", 30, FontStyle.Bold);
                Brush myBrush = Brushes.Yellow;
                float x, y;

                x = (X * img.Width);
                // The text is raised 30 pixels so it sits above the point rather than below it.
                y = (Y * img.Height) - 30;
                g.DrawString(Expression, f, myBrush, x, y);
            }
        }
    }
}
