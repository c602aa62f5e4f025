using System;

namespace DentalCAM.ViewModels.Module
{
    /// <summary>
    /// Initializes the window style settings.
    /// </summary>
    public static class Winstyle
    {
        #region Methods

        /// <summary>
        /// Updates the multi-scaling visibility from the settings and publishes the application title.
        /// </summary>
        public static void IniWinStyle()
        {
            // Only a stored value of exactly 1 shows the multi-scaling controls; any other number
            // hides them. The value is converted to double first, so it must parse as a number.
            if (Convert.ToDouble(GlobalV.S[(int)ParameterAddresses.HK.Set.MultiScal].GetVal()) == 1)
            {   //Multiple scaling - more setting windows
                DentalCAM.Utils.Mediator.Instance.Send("MainMultiScalingVisibilityUpdated", true);
            }
            else
            {   // without
                DentalCAM.Utils.Mediator.Instance.Send("MainMultiScalingVisibilityUpdated", false);
            }

            // The title is stored before it is sent, so Constants.Appl already holds it when
            // listeners react.
            Constants.Appl = OEM.Instance.CamName(0);
            DentalCAM.Utils.Mediator.Instance.Send("MainTitleTextUpdated", Constants.Appl);
        }
        #endregion
    }
}
