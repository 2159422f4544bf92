/*
 * Converts a text of up to 15 characters into a 20-character key of digits and capital letters,
 * and back again. Hash reads the padded text from its last character to its first. For each
 * character it adds the character code, the position and the last digit of the previous step's
 * value, multiplies by 7 modulo 100, and gathers 15 two-digit numbers. It then regroups those 30
 * digits into ten three-digit numbers and writes each one as two base-36 symbols. UnHash reverses
 * both stages, using 43 as the inverse of 7 modulo 100, and returns an empty string when decoding
 * fails.
 */
using System;
using System.Text;

namespace mTimeSync
{
    public class MyRegistration
    {
        public MyRegistration()
        {
        }

        public string Hash(string stHash)
        {
            //pad
            stHash = stHash.PadRight(15, ' ');

            //hash
            string stOutput = "";
            string stOnething;
            char cCharacter = '\0';
            int iChar = 0;
            int iCarry = 0;

            // Walks backward from the end, so the first output pair comes from the last character.
            // A text longer than 15 is not cut, so only its last 15 characters are used.
            for (int iPos = 1; iPos <= 15; iPos++)
            {
                //character
                cCharacter = Convert.ToChar(stHash.Substring(stHash.Length - iPos, 1));

                //ascii code
                byte[] aSCII;
                aSCII = System.Text.Encoding.ASCII.GetBytes(new char[] { cCharacter });

                //carry
                iChar = Convert.ToInt16(aSCII[0]) + iPos - 32 + (iCarry - Convert.ToInt16(iCarry / 10) * 10);
                iCarry = iChar;

                // Keeps the last two digits of iChar * 7, so each pair is 00 to 99 and the loop
                // builds 30 digits; the example value 1 becomes "07".
                iChar = iChar * 7 - Convert.ToInt16(iChar * 7 / 100) * 100;


                //output
                stOnething = iChar.ToString();
                stOnething = stOnething.PadLeft(2, '0');
                stOutput += stOnething;

            }


            string stOutput1 = "";
            string stOnething1;
            int iDigit1 = 0;
            int iDigit2 = 0;
            //initialise variables
            string stOutput2 = "";

            char[] cHexa;

            //loop for 10 digits
            for (int iPos = 0; iPos <= 9; iPos++)
            {
                //get digit
                stOnething1 = stOutput.Substring(iPos * 3, 3);
                // A three-digit group is at most 999, so v / 36 is 0 to 27 and the remainder is 0
                // to 35, and each fits in one symbol. Example: the group "070" gives 1 and 34.
                iDigit1 = Convert.ToInt16(stOnething1) / 36;
                iDigit2 = Convert.ToInt16(stOnething1) - (iDigit1 * 36);

                //combine

                if (iDigit1 > 9)
                {

                    byte[] aSCII;
                    // Adding 55 maps 10 to 'A', so 34 becomes 'Y' and the group "070" is written
                    // "1Y".
                    aSCII = new byte[] { Convert.ToByte(iDigit1 + 55) };
                    cHexa = System.Text.Encoding.ASCII.GetChars(aSCII);
                    stOutput2 = cHexa[0].ToString();
                }
                else
                {
                    stOutput2 = iDigit1.ToString();
                }

                if (iDigit2 > 9)
                {

                    byte[] aSCII;
                    aSCII = new byte[] { Convert.ToByte(iDigit2 + 55) };
                    cHexa = System.Text.Encoding.ASCII.GetChars(aSCII);
                    stOnething1 = cHexa[0].ToString();
                }
                else
                {
                    stOnething1 = iDigit2.ToString();
                }

                stOutput1 = stOutput1 + stOutput2 + stOnething1;
            }

            //return output
            return stOutput1;

        }


        /// <summary>
        /// Reads only the first 20 characters. Any exception, such as from a shorter input or a
        /// decoded value that does not fit in a byte, is caught and the result becomes an empty
        /// string.
        /// </summary>
        public string UnHash(string stUnhash)
        {
            string stOutput = ""; // validation

            try
            {

                char cHexa = '\0'; //first hex digit
                char cHexa2 = '\0'; //second hex digit

                int iDigit1 = 0;
                int iDigit2 = 0;
                string stDecimal = "";

                //convert hexadecimal digits to decimals

                string stOnething = "";
                for (int iPos = 0; iPos <= 9; iPos++)
                {

                    //get pairs of hex
                    cHexa = stUnhash[iPos * 2];
                    cHexa2 = stUnhash[(iPos * 2) + 1];

                    //convert and add
                    byte[] aSCII;
                    aSCII = System.Text.Encoding.ASCII.GetBytes(new char[] { cHexa });
                    // Codes of 65 and above count as letters worth code minus 55, so 'A' is 10;
                    // lower codes count as digits. The first symbol is weighted by 36, which
                    // undoes Hash's split.
                    if (Convert.ToInt16(aSCII[0]) >= 65)
                    {
                        iDigit1 = (Convert.ToInt16(aSCII[0]) - 55) * 36; //A to Z
                    }
                    else
                    {
                        iDigit1 = (Convert.ToInt16(aSCII[0]) - 48) * 36; //0 to 9
                    }

                    aSCII = System.Text.Encoding.ASCII.GetBytes(new char[] { cHexa2 });
                    if (Convert.ToInt16(aSCII[0]) >= 65)
                    {
                        iDigit2 = (Convert.ToInt16(aSCII[0]) - 55); //A to Z
                    }
                    else
                    {
                        iDigit2 = (Convert.ToInt16(aSCII[0]) - 48); //0 to 9
                    }

                    //add
                    stOnething = Convert.ToString(iDigit1 + iDigit2);
                    // Padding to three places rebuilds the exact 30-digit string that Hash
                    // produced before regrouping.
                    stOnething = stOnething.PadLeft(3, '0');
                    stDecimal = stDecimal + stOnething;
                }

                //unhash

                string stOnething1 = "";
                int iDigit = 0;
                int iUnHash = 0;
                int iCarry = 0;
                int iCarry1 = 0;

                stOutput = "";
                for (int iPos = 1; iPos <= 15; iPos++)
                {

                    //get pair
                    stOnething1 = stDecimal.Substring((iPos - 1) * 2, 2);

                    //get int from string
                    iDigit = Convert.ToInt16(stOnething1);

                    //unhash
                    iUnHash = (iDigit * 43) - (Convert.ToInt16(iDigit * 43 / 100) * 100);


                    //adjust
                    iCarry1 = iUnHash - iPos + 32 - (iCarry - Convert.ToInt16(iCarry / 10) * 10);

                    //int to char
                    byte[] aSCII;
                    aSCII = new byte[] { Convert.ToByte(iCarry1) };
                    char[] cCharacter;
                    cCharacter = System.Text.Encoding.ASCII.GetChars(aSCII);

                    //concatenate output
                    stOutput = cCharacter[0].ToString() + stOutput;

                    //set iCarry
                    iCarry = iUnHash;
                }

                //trim padding
                stOutput.Trim(" ".ToCharArray());
            }
            catch
            {
                //return empty
                stOutput = "";
            }

            //return unhashed
            return stOutput;

        }


    }
}
