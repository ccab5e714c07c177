/*
 * Back reverses two layers of character masking: it unmasks the input with offset 6, decodes
 * three-digit groups minus 123 into characters, takes the last one as a second offset, unmasks
 * again and drops the first five characters. Bling undoes itself for a given offset, since it only
 * XORs each character with a position-based mask. Any exception yields an error message instead.
 */
using System;

namespace RennoZa
{
  public class Misc
  {
    public static string Back(string lcstr)
    {
      string retval = "";
      try
      {
        // The outer layer uses the fixed offset 6, and its output must be decimal digits in groups
        // of three.
        lcstr = Bling(lcstr, 6);
        string curstr = "";
        string newstr = "";
        int i = 0;
        char ch = ' ';

        for (int a = 0; a < lcstr.Length; a += 3)
        {
          // Reads three characters from a; a length not divisible by three throws and lands in the
          // catch.
          newstr = lcstr.Substring(a, a + 3 - a);
          i = int.Parse(newstr);                       // numeric value of set of 3 character string
          i -= 123;
          ch = (char)i;                                // convert numeric to ASCII character
          curstr += Convert.ToString(ch);              // stick new character onto un-blinged string
        }

        // parse out fudge value and strip it out
        string fudge = "";
        int len = curstr.Length;
        if (len > 1)
        {
          fudge = curstr.Substring(len - 1);
          curstr = curstr.Substring(0,len - 1);
        }

        if (curstr.Length > 5)
        {
          // The fudge character's code point becomes the offset through an implicit char-to-int
          // conversion.
          retval = Bling(curstr, fudge[0]);               // undo first bling
          retval = retval.Substring(5);                   // remove "bling"
        }
        else
        {
          retval = "";
        }
      }
      catch (Exception) 
      {
        return "Encryption format not valid.";
      }
      return retval;
    }

    public static string Bling(string lcstr, int Offset)
    {
      string retval = "";
      int i = 0;
      int ii = 0;
      int curNum = 0;

      for (int a = 1; a <= lcstr.Length; a++)
      {
        if (a + Offset > 29)
        {
          curNum = a + Offset % 29;
        }
        else
        {
          curNum = a + Offset;
        }

        char ch = lcstr[a-1];
        i = Convert.ToInt32(ch);        // numeric value of character

        // Divisibility by 5 is checked first, so position 15 uses 11 and position 6 uses 13.
        if (a % 5 == 0)
        {
          ii = 49 % (curNum + 11);
        }
        else if (a % 3 == 0)
        {
          ii = 49 % (curNum + 13);
        }
        else if (a % 2 == 0)
        {
          ii = 49 % (curNum + 17);
        }
        else
        {
          ii = 49 % (curNum + 19);
        }

        // Example: position 1 with offset 6 gives curNum 7 and 49 % 26 = 23, so the mask is 87;
        // the same call applied twice restores the character.
        i = i ^ (ii + 64);
        retval += Convert.ToString((char)i);          // convert new numeric to ASCII character
      }
      return retval;
    }
  }
  internal class byRef
  {
    internal object Value;
  }
}
