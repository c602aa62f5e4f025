/*
 * Integer workflow codes: 0 for default, then 1 to 3 for disc, block and prefab.
 */
namespace DentalCAM.ViewModels.Models
{
    public static class WorkflowKind
    {
        public const int Default = 0;
        public const int Disc = 1;
        public const int Block = 2;
        public const int Prefab = 3;
    }
}
