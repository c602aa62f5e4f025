/*
 * Feeds raw slot values into three kinds of settings row and checks what each row writes back.
 */
using DentalCAM.ViewModels.Models.Settings;
using Xunit;

namespace DentalCAM.Tests.ViewModels
{
    /// <summary>Setting rows of the machining settings grid: values in, values out, in one slot order.</summary>
    public class MillSettingTests
    {
        [Fact]
        public void CheckBoxRowCountsOnlyOneAsCheckedAndWritesBackZeroOrOne()
        {
            var row = new MultiCheckBoxMillSetting("Cavities", "", 12, 1, 0, 0, 1, 18);
            object[] values = { 1, "1", "true", 2, " 1", 0, "0", 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, "1" };

            // Only the int 1 and the string "1" count as checked; "true", 2, " 1" and "0" all come
            // back as 0.
            row.SetValue(values);

            Assert.Equal(new object[] { 1, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 }, row.GetValue());
        }

        [Fact]
        public void ComboBoxRowListsTheTwoAnglesAndReturnsTheIndexInSlotZero()
        {
            var row = new SingleComboBoxMillSetting("Direction", "°", 7, -2, 0, 0, 180, 1);

            row.SetValue(new object[] { "1" });
            object[] result = row.GetValue();

            Assert.Equal(new[] { "0", "180" }, row.SettingItems);
            // GetValue returns 17 slots: the selected index in slot 0 and an empty string in the
            // last.
            Assert.Equal(17, result.Length);
            Assert.Equal(1, result[0]);
            Assert.Equal("", result[16]);
        }

        [Fact]
        public void TextBoxRowTakesNullAsEmptyText()
        {
            var row = new SingleTextBoxMillSetting("Offset", "mm", 3, 0, 2, 0, 10, 1);

            // A null text comes back as "" rather than null.
            row.SetValue(new object[] { null });

            Assert.Equal("", row.GetValue()[0]);
        }
    }
}
