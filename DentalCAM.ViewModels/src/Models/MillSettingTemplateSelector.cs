namespace DentalCAM.ViewModels.Models
{
    using System.Windows;
    using System.Windows.Controls;
    using DentalCAM.ViewModels.Models.Settings;

    /// <summary>
    /// A template selector for the 'mill setting' data templates.
    /// </summary>
    public class MillSettingTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Gets or sets the <see cref="DataTemplate"/> for the mill setting titles.
        /// </summary>
        public DataTemplate MillSettingTitlesTemplate { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="DataTemplate"/> for a <see cref="MultiCheckBoxMillSetting"/>.
        /// </summary>
        public DataTemplate MultiCheckBoxSettingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="DataTemplate"/> for a <see cref="MultiTextBoxMillSetting"/>.
        /// </summary>
        public DataTemplate MultiTextBoxSettingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="DataTemplate"/> for a <see cref="SingleTextBoxMillSetting"/>.
        /// </summary>
        public DataTemplate SingleTextBoxSettingTemplate { get; set; }

        /// <summary>
        /// Gets or sets the <see cref="DataTemplate"/> for a <see cref="SingleComboBoxMillSetting"/>.
        /// </summary>
        public DataTemplate SingleComboBoxSettingTemplate { get; set; }

        /// <summary>
        /// Returns the correct data template (for example a <see cref="MillSettingTitlesTemplate"/> or a <see cref="MultiTextBoxSettingTemplate"/>)
        /// according to the setting type.
        /// </summary>
        /// <param name="item">The selected mill setting (as cell value).</param>
        /// <param name="container">The ItemsControl the ItemTemplateSelector is being used in.</param>
        /// <returns>Application-specific implementation of the method used to select a <see cref="DataTemplate"/>
        /// to apply to an item being displayed in a ContentControl.</returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Checks run in this order, so a type deriving from two of these setting classes gets
            // the first match.
            if (item is MultiCheckBoxMillSetting) return this.MultiCheckBoxSettingTemplate;
            if (item is MultiTextBoxMillSetting) return this.MultiTextBoxSettingTemplate;
            if (item is SingleTextBoxMillSetting) return this.SingleTextBoxSettingTemplate;
            if (item is SingleComboBoxMillSetting) return this.SingleComboBoxSettingTemplate;

            // default data template: if no setting is selected, because the selected cell is not a setting row.
            return this.MillSettingTitlesTemplate;
        }
    }
}
