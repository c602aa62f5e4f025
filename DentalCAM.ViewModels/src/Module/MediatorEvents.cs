namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Names of Mediator messages, as the view models register them.
    /// </summary>
    public static class MediatorEvents
    {
        public static class BlockWorkflow
        {
            public const string GetBlockSlotByIndex = "BlockWorkflowGetBlockSlotByIndex";
        }
    }
}
