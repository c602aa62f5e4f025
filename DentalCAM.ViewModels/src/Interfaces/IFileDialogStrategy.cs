/*
 * Two dialog overloads: one hands back NewDir by ref, the other fills a caller-supplied list.
 */
using System.Collections.Generic;

namespace DentalCAM.ViewModels.Interfaces
{
    public interface IFileDialogStrategy
    {
        void OpenDialog(string InitDir, ref string NewDir, short Style, string Title);
        void OpenDialog(string InitDir, List<string> NewDir, short Style, string Title);
    }
}
