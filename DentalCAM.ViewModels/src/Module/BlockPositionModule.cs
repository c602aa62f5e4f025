/*
 * Defines six block slot numbers (0–5) and the machine-dependent rules around them.
 * GetAvailableBlockPositionsForMachine turns a machine name into a series index through OEM and
 * picks that series' slot list, with a separate table tried first when isProgramill is set.
 * MapDisplayedPositionToBlockSlotIndex converts the slot number shown in the GUI into the index
 * used by a given engine type. IsOnLeftSide and IsOnRightSide validate the number before splitting
 * by value.
 */
using System;

namespace DentalCAM.ViewModels.Module
{
    public static class BlockPositionModule
    {
        /// <summary>
        /// These values make up the arrays returned by GetAvailableBlockPositionsForMachine.
        /// </summary>
        public static readonly int TopLeft = 0;
        public static readonly int CenterLeft = 1;
        public static readonly int BottomLeft = 2;
        public static readonly int TopRight = 3;
        public static readonly int CenterRight = 4;
        public static readonly int BottomRight = 5;

        /// <summary>
        /// Throws a plain Exception naming the value for anything outside 0–6.
        /// </summary>
        private static void AssertValidBlockPosition(int blockPosition)
        {
            if (blockPosition < 0 || blockPosition > 6)
            {
                throw new Exception("Invalid block position " + blockPosition);
            }
        }

        /// <summary>
        /// Returns true for 0 through 3 and false for 4 through 6; invalid values throw before the
        /// comparison.
        /// </summary>
        public static bool IsOnLeftSide(int blockPosition)
        {
            AssertValidBlockPosition(blockPosition);
            return blockPosition <= 3;
        }

        public static bool IsOnRightSide(int blockPosition)
        {
            // Negates IsOnLeftSide, so it throws for the same invalid values.
            return !IsOnLeftSide(blockPosition);
        }

        /// <summary>
        /// Gets all valid block positions for a given machine series type
        /// </summary>
        public static int[] GetAvailableBlockPositionsForMachine(string machineName, bool isProgramill = false)
        {
            // The case numbers in both switches below are series indexes returned here.
            int machineSeriesId = OEM.Instance.GetSeriesIndex(machineName);
            int[] slots = null;
            // With isProgramill set, series 10, 26, 19, 14 and 24 use this table. For any other
            // series slots stays null, and the standard table below is used.
            if (isProgramill)
            {
                switch (machineSeriesId)
                {
                    case 10:
                    case 26:
                        slots = new int[] { TopRight, CenterRight };
                        break;
                    case 19:
                        slots = new int[] { TopLeft, CenterLeft, BottomLeft, TopRight, CenterRight, BottomRight };
                        break;
                    case 14:
                    case 24:
                        slots = new int[] { TopLeft, CenterLeft, TopRight, CenterRight };
                        break;
                }
            }
            if (slots == null)
            {
                // Unknown series get an empty array, so the result is never null.
                switch (machineSeriesId)
                {
                    case 10:
                    case 26:
                        slots = new int[] { TopRight, CenterRight, BottomRight };
                        break;
                    case 12:
                    case 18:
                    case 19:
                    case 23:
                    case 27:
                        slots = new int[] { TopLeft, CenterLeft, BottomLeft };
                        break;
                    case 15:
                    case 25:
                        slots = new int[] { TopRight };
                        break;
                    case 21:
                        slots = new int[] { CenterLeft };
                        break;
                    case 14:
                    case 20:
                    case 24:
                    case 28:
                        slots = new int[] { TopLeft, CenterLeft, BottomLeft, TopRight, CenterRight, BottomRight };
                        break;
                    default:
                        slots = new int[0];
                        break;
                }
            }
            return slots;
        }

        /// <summary>
        /// Converts the position number into the block slot index. This mapping is necessary for old devices.
        /// </summary>
        /// <param name="displayedPosition"> the internal representation of the slot index. The GUI uses this index and provides it to</param>
        public static int MapDisplayedPositionToBlockSlotIndex(int displayedPosition, int engineType, bool isProgramillUsed)
        {
            int blockSlotIndex;
            // Engine type 6 always maps to 4 and type 10 to 2, whatever is displayed. Type 3 adds
            // 3 (displayed 0 becomes 3). With Programill on type 5, 3 becomes 4 and 4 becomes 5,
            // and other values pass unchanged.
            if (engineType == 6)
            {
                blockSlotIndex = 4;
            }
            else if (engineType == 10)
            {
                blockSlotIndex = 2;
            }
            else if (engineType == 3)
            {
                blockSlotIndex = displayedPosition + 3;
            }
            else if (isProgramillUsed && engineType == 5)
            {
                if (displayedPosition == 3 || displayedPosition == 4)
                {
                    blockSlotIndex = displayedPosition + 1;
                }
                else
                {
                    blockSlotIndex = displayedPosition;
                }
            }
            else
            {
                blockSlotIndex = displayedPosition;
            }
            return blockSlotIndex;
        }
    }
}
