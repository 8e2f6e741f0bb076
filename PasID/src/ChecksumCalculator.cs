using System;

namespace PasID
{
    /// <summary>
    /// Weighted check digit over a document field, with weights repeating 7, 3, 1.
    /// </summary>
    class ChecksumCalculator
    {

        /// <summary>
        /// Digits count as their value and '&lt;' counts as zero; for "123" the sum is 1*7 + 2*3 +
        /// 3*1 = 16, giving 6. An empty string returns 0.
        /// </summary>
        public int Checksum(String input)
        {
            char[] charFromInput = input.ToUpper().ToCharArray(); // Function need capital letter only
            int multiple = 0; // Weight for the current position (7, 3, 1)
            int sumOfMultiples = 0; // Variable for storing sum
            int numValueOfChar = 0; // Represents the char as integer

            for (int i = 0; i < charFromInput.Length; i++)
            {
                // Selector for multiple

                switch (i % 3)
                {
                    case 0:
                        multiple = 7; break;
                    case 1:
                        multiple = 3; break;
                    case 2:
                        multiple = 1; break;
                }

                // Selector char as an integer

                if (Char.IsLetter(charFromInput[i]))

                {
                    
                    numValueOfChar = (charFromInput[i] - 55);
                }
                else   if (charFromInput[i] =='<')
                {
                    numValueOfChar = 0;
                }
                else
                {
                    numValueOfChar = (int) Char.GetNumericValue(charFromInput[i]);
                }

                sumOfMultiples += numValueOfChar * multiple; // Total number of values
            }
            // Only the last decimal digit of the sum is returned, so the result is always 0 to 9
            // for non-negative sums.
            return sumOfMultiples % 10; // Check sum
        }
    }
}
