namespace DentalCAM.ViewModels.Models.Settings
{
    using System.ComponentModel;

    /// <summary>
    /// Base class for mill settings.
    /// </summary>
    public class MillSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// The parameter number (pnr).
        /// </summary>
        private short pnr;

        /// <summary>
        /// Number of decimals to round a value (AnzDec).
        /// </summary>
        private short anzDec;

        /// <summary>
        /// The setting type (Typ).
        /// </summary>
        private short type;

        /// <summary>
        /// Number of values the setting has (SpezFeldAnz).
        /// Not handled by the UI yet.
        /// </summary>
        private short spezFieldsNumber;

        /// <summary>
        /// Min value allowed (MinWert).
        /// Not handled by the UI yet.
        /// </summary>
        private object minValue;

        /// <summary>
        /// Max value allowed (MaxWert).
        /// Not handled by the UI yet.
        /// </summary>
        private object maxValue;

        /// <summary>
        /// Raised when a property is changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="name">The name of the propery that has changed.</param>
        public void RaisePropertyChanged(string name)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                // The handler is copied to a local first so a subscriber removed between check and
                // call does not cause a null reference.
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Gets or sets the parameter number (pnr).
        /// </summary>
        public short Pnr
        {
            get { return pnr; }
            // The setters raise no PropertyChanged, so bindings are not told of changes made
            // through these properties.
            set { pnr = value; }  
        }

        /// <summary>
        /// Gets or sets number of decimals to round a value (AnzDec).
        /// </summary>
        public short AnzDec
        {
            get { return anzDec; }
            set { anzDec = value; }
        }

        /// <summary>
        /// Gets or sets the setting type (Typ).
        /// </summary>
        public short Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Gets or sets number of values the setting has (SpezFeldAnz).
        /// </summary>
        public short SpezFieldsNumber
        {
            get { return spezFieldsNumber; }
            set { spezFieldsNumber = value; }
        }

        /// <summary>
        /// Gets or sets min value allowed (MinWert).
        /// Not handled by the UI yet.
        /// </summary>
        public object MinValue
        {
            get { return minValue; }
            set { minValue = value; }
        }

        /// <summary>
        /// Gets or sets max value allowed (MaxWert).
        /// Not handled by the UI yet.
        /// </summary>
        public object MaxValue
        {
            get { return maxValue; }
            set { maxValue = value; }
        }

        /// <summary>
        /// Sets the current values of the settings into the private mill settings fields so they can be passed to the G numbers ("Gs").
        /// 
        /// In HKG, each property (setting) or interest map (i.e. KL = Kalottierung, KO = Kontur,
        /// INT = Interpolation) has its own setValue/getValue methods (in VB called setWert() and getWert()).
        /// 
        /// This base class is overriden in the derived classes that handle the setting and interest map handling.
        /// </summary>
        /// <param name="values">Values set in the UI (in DataGrid or in Settings panel).</param>
        public virtual void SetValue(object[] values)
        {
        }

        /// <summary>
        /// Gets the current values of the settings and maps them into the private mill settings fields.
        /// 
        /// In HKG, each property (setting) or interest map (i.e. KL = Kalottierung, KO = Kontur,
        /// INT = Interpolation) has its own setValue/getValue methods (in VB called setWert() and getWert()).
        /// 
        /// This base class is overriden in the derived classes that handle the setting and interest map handling.
        /// </summary>
        /// <returns>The current values of the setting.</returns>
        public virtual object[] GetValue()
        {
            // The base returns 17 empty slots, so derived classes and callers can index up to 16
            // even when nothing is set.
            return new object[17];
        }
    }
}
