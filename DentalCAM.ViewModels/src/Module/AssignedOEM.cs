/*
 * Plain holder pairing an ID string with a tool name.
 */
namespace DentalCAM.ViewModels.Module
{
    public class AssignedOEM
    {
        public string ID { get; set; }

        public string ToolName { get; set; }
    }
}
