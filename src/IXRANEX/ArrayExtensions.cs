/*
 * Fills an array, or only its first lengthToFill slots, by repeating a pattern of values, and Fill
 * passes -1 to cover the whole array. FillWithLength writes the pattern once, then keeps doubling
 * the filled prefix by copying it onto itself, and finishes with one partial copy.
 */
using System;

namespace IXRANEX
{
    public static class ArrayExtensions
    {
        public static void Fill<T>(this T[] destinationArray, params T[] value)
        {
            FillWithLength(destinationArray, -1, value);
        }
        
        public static void FillWithLength<T>(this T[] destinationArray, int lengthToFill, params T[] value)
        {
            if (destinationArray == null) {
                throw new ArgumentNullException(nameof(destinationArray));
            }
 
            int dwLength = destinationArray.Length;
            
            // A negative length means the whole array.
            if (lengthToFill < 0)
            {
                lengthToFill = dwLength;
            }
            else if (lengthToFill > dwLength)
            {
                throw new ArgumentException("lengthToFill must not be more than length of destination");
            }
            
            if (value.Length == 0) {
                throw new ArgumentException("Length of value array must not be zero");
            }
            // Reached when lengthToFill is passed as zero, or when a negative length met an empty
            // array.
            if (lengthToFill <= 0) {
                throw new ArgumentException("lengthToFill must not be zero");
            }
            if (value.Length > lengthToFill) {
                throw new ArgumentException("Length of value array must not be more than length of destination or lengthToFill");
            }

            // set the initial array value
            Array.Copy(value, destinationArray, value.Length);
 
            int arrayToFillHalfLength = value.Length;
            int copyLength;
 
            // Example: with a 2-value pattern and lengthToFill 7, the prefix grows from 2 to 4.
            // The loop stops because 8 is not below 7, and the final copy writes 3 elements into
            // slots 4 to 6.
            for(; (copyLength = arrayToFillHalfLength << 1) < lengthToFill; arrayToFillHalfLength = copyLength) {
                Array.Copy(destinationArray, 0, destinationArray, arrayToFillHalfLength, arrayToFillHalfLength);
            }
            
            Array.Copy(destinationArray, 0, destinationArray, arrayToFillHalfLength, lengthToFill - arrayToFillHalfLength);
        }
    }
}
