using System;

namespace DentalCAM.Utils
{
    /// <summary>
    /// 1D or 2D grid indexed from arbitrary bounds. Every cell is filled with new T() at
    /// construction.
    /// </summary>
    public class OffsetArray<T> where T : new()
    {
        private T[,] internalArray;
        private long rowLength;
        private long columnLength;
        private long rowOffset;
        private long columnOffset;
        private long rowUpperBound;
        private long columnUpperBound;

        /// <summary>
        /// The 1D form stores its values as column 0 of a two-dimensional array. For bounds -2 to 3
        /// the length is 6 and the offset is 2, so index -2 maps to slot 0.
        /// </summary>
        public OffsetArray(Int32 lowerBound, Int32 upperBound)
        {
            this.rowLength = upperBound - lowerBound + 1;
            this.rowOffset = -lowerBound;
            this.rowUpperBound = upperBound;
            this.internalArray = new T[this.rowLength, 1];
            for (var i = 0; i < this.rowLength; i++)
            {
                this.internalArray[i, 0] = new T();
            }
        }
        public OffsetArray(long rowLowerBound, long rowUpperBound, long columnLowerBound, long columnUpperBound)
        {
            this.rowLength = rowUpperBound - rowLowerBound + 1;
            this.rowOffset = -rowLowerBound;
            this.rowUpperBound = rowUpperBound;
            this.columnLength = columnUpperBound - columnLowerBound + 1;
            this.columnOffset = -columnLowerBound;
            this.columnUpperBound = columnUpperBound;
            this.internalArray = new T[this.rowLength, this.columnLength];
            for (var i = 0; i < this.rowLength; i++)
            {
                for (var j = 0; j < this.columnLength; j++)
                {
                    this.internalArray[i, j] = new T();
                }
            }
        }

        /// <summary>
        /// Index is shifted by the offset. A value outside the bounds throws from the inner array.
        /// </summary>
        public T this[long index]
        {
            get
            {
                return this.internalArray[index + this.rowOffset, 0];
            }
            set
            {
                this.internalArray[index + this.rowOffset, 0] = value;
            }
        }

        public T this[long row, long column]
        {
            get
            {
                return this.internalArray[row + this.rowOffset, column + this.columnOffset];
            }
            set
            {
                this.internalArray[row + this.rowOffset, column + this.columnOffset] = value;
            }
        }

        //
        // Summary:
        //     Gets the index of the first element of the specified dimension in the array.
        //
        // Parameters:
        //   dimension:
        //     The dimension whose starting index you want to get.
        //
        // Returns:
        //     The index of the first element of the specified dimension in the array.
        /// <returns>The lower bound of a specific dimension</returns>
        public Int32 GetLowerBound(Int32 dimension)
        {
            Int32 lowerBound = this.internalArray.GetLowerBound(dimension);
            if (dimension == 0)
            {
                return (Int32)(lowerBound - this.rowOffset);
            }

            return (Int32)(lowerBound - this.columnOffset);
        }
        //
        // Summary:
        //     Gets the index of the last element of the specified dimension in the array.
        //
        // Parameters:
        //   dimension:
        //     The dimension whose upper bound you want to get.
        //
        // Returns:
        //     The index of the last element of the specified dimension in the array.
        public Int32 GetUpperBound(Int32 dimension)
        {
            if (dimension == 0)
                return (Int32)this.rowUpperBound;
            return (Int32)this.columnUpperBound;
        }
        //
        // Summary:
        //     Gets the upper bound of the specified dimension plus one.
        //
        // Parameters:
        //   dimension:
        //     The dimension whose length you want to get.
        //
        // Returns:
        //     The upper bound of the specified dimension plus one.
        public Int32 GetLength(Int32 dimension)
        {
            if(dimension == 0)
                return (Int32)this.rowUpperBound + 1;
            return (Int32)this.columnUpperBound + 1;
        }

        /// <summary>
        /// Inclusive bounds on both axes.
        /// </summary>
        public Boolean ContainsPoint(Int32 x, Int32 y)
        {
            return !(x < this.GetLowerBound(0) || x > this.GetUpperBound(0) || y < this.GetLowerBound(1) || y > this.GetUpperBound(1));
        }
    }
}
