/*
 * Tracks whether the auto stage is nesting or pinning by listening to three Minidiator messages,
 * registered in the constructor, and exposes the result as the bindable State.
 */
using DentalCAM.Utils;

namespace DentalCAM.ViewModels
{
    public class AutoTabViewModel : ViewModelBase
    {
        public enum AutoState
        {
            Nesting,
            Pinning
        }

        private AutoState _state;
        public AutoState State
        {
            get { return _state; }
            set
            {
                _state = value;
                OnPropertyChanged(nameof(State));
            }
        }
        
        public AutoTabViewModel()
        {
            Minidiator.Register("Blank.OnAutoNesting", _ =>
            {
                State = AutoState.Nesting;
            });

            Minidiator.Register("Blank.OnAutoPinning", _ =>
            {
                State = AutoState.Pinning;
            });

            Minidiator.Register("Blank.OnEnteringAutoStage", args => Blank_EnteringAutoStage(args as GenericEventArgs));
        }

        public void Blank_EnteringAutoStage(GenericEventArgs args)
        {
            // The first argument selects the state, true for Nesting and false for Pinning; if it
            // cannot be read as a bool, State keeps its previous value.
            if (args.TryGetArg<bool>(0, out bool? isNestingNeeded))
            {
                State = isNestingNeeded.Value ? AutoState.Nesting : AutoState.Pinning;
            }
        }
    }
}
