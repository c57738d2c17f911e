/*
 * Copies 49 cells of an icon sheet into the static Pic array and lets a typed shortcut at the
 * start of a string select one of them. LoadEmoticons asks EmoticonRectangle for each index's
 * pixel rectangle and stores a 16x16 copy of that cell. GetEmoticonFromKeyboardShortcut then
 * returns one of those stored bitmaps and writes the matched length into the shared
 * last_emote_length field, so a caller reads both results together. LoadEmoticons has to run
 * first: until then every Pic element is null, and a matching shortcut still sets a nonzero length
 * but returns null.
 */
using System;
using System.Drawing;

namespace callisto
{
    /// <summary>
    /// Cuts a sheet of 16x16 icons into separate bitmaps and maps typed shortcuts onto them.
    /// </summary>
    class Emoticons
    {
        /// <summary>
        /// The 49 slots form a 7 by 7 grid, so the sheet must be at least 112 by 112 pixels for
        /// every cell to lie inside it; index 48 maps to x = 96, y = 96. The shortcut lookup reads
        /// indices 0 to 46.
        /// </summary>
        static Bitmap[] Pic = new Bitmap[49];
        /// <summary>
        /// This is set by every shortcut lookup to the number of characters matched, or 0 when
        /// nothing matched. It is shared static state, so it must be read right after the call.
        /// </summary>
        public static int last_emote_length = 0;

        /// <summary>
        /// The sheet has to be laid out as rows of 7 cells of 16x16 pixels. Magenta pixels become
        /// transparent.
        /// </summary>
        public static void LoadEmoticons(System.Drawing.Bitmap emoticons)
        {
            // Runs once per slot and replaces whatever bitmap the slot held before, so a second
            // call installs a fresh set built from the new sheet.
            for (int i = 0; i < Emoticons.Pic.Length; i++)
            {
                // Each icon gets its own 16x16 bitmap, and the pixels are copied into it by the
                // draw below.
                Emoticons.Pic[i] = new Bitmap(16, 16);
                Graphics g1 = Graphics.FromImage(Emoticons.Pic[i]);
                // Source and destination are both 16x16 in pixel units, so the cell is copied at
                // 1:1 scale; for i = 8 the source rectangle starts at (16, 16), the second cell of
                // the second row.
                g1.DrawImage(emoticons, new Rectangle(0, 0, 16, 16), EmoticonRectangle(i), GraphicsUnit.Pixel);
                // The Graphics is released before MakeTransparent edits the same bitmap's pixels.
                g1.Dispose();
                // Only pixels exactly equal to magenta (255, 0, 255) are keyed out; nearly magenta
                // edge pixels stay opaque.
                Emoticons.Pic[i].MakeTransparent(Color.Magenta);
            }

        }

        /// <summary>
        /// Cell i sits at column i mod 7 and row i div 7. For example, i = 6 gives cell 7, row 1
        /// and column -1. This wraps to x = 96, y = 0, the last cell of the first row. i = 7 gives
        /// x = 0, y = 16.
        /// </summary>
        private static Rectangle EmoticonRectangle(int array_position)
        {
            int x, y;
            // Working with a 1-based cell number makes the remainder below one too high, which is
            // why it is decremented afterwards.
            int cell = array_position + 1;

            // For the non-negative cells used here this equals integer division cell / 7; for i =
            // 13, cell 14 gives y = 2 before the wrap fix.
            y = (int)Math.Floor((decimal)cell / 7);

            // x is cell mod 7, a value from 0 to 6.
            x = cell - (y * 7);

            // Turns the 1-based remainder into a 0-based column; a remainder of 0 becomes -1 and
            // is repaired by the wrap below.
            x--;
            // Column and row become pixel offsets at 16 pixels per cell.
            x = x * 16;
            y = y * 16;

            // A negative x happens only when cell is a multiple of 7, meaning the last column of
            // the previous row.
            if (x < 0)
            {
                // 112 is the width of one 7-cell row, so x = -16 becomes 96 and y moves up one
                // row; for i = 13, y goes from 32 to 16 and the rectangle starts at (96, 16), the
                // last cell of the second row.
                x += 112;
                y -= 16;
            }

            return new Rectangle(x, y, 16, 16);
        }

        /// <summary>
        /// Matches a shortcut only at the start of code. It returns the icon and sets
        /// last_emote_length, or returns null and sets it to 0. code must not be null, because
        /// StartsWith would throw.
        /// </summary>
        public static Bitmap GetEmoticonFromKeyboardShortcut(string code)
        {
            // None of these shortcuts is a prefix of another, so the order of the checks does not
            // change which icon matches.
            if (code.StartsWith(":)"))
            {
                // StartsWith here is case-sensitive, so ":p" or "(h)" falls through to the final
                // branch with length 0. Matching is anchored at index 0 only, so "hi :)" does not
                // match; the text has to begin at the candidate position.
                last_emote_length = 2;
                // Returns the stored Bitmap itself, not a copy, so every ":)" and ":-)" match
                // hands back this same object; disposing it would leave the slot unusable for
                // later lookups.
                return Emoticons.Pic[0];
            }
            else if (code.StartsWith(":-)"))
            {
                // For ":-)hello" the ":)" test fails on the '-', and this branch sets 3, so the
                // match spans ":-)" and the rest of the text begins at index 3.
                last_emote_length = 3;
                return Emoticons.Pic[0];
            }
            else if (code.StartsWith(":D"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[1];
            }
            else if (code.StartsWith(":-D"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[1];
            }
            else if (code.StartsWith(";)"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[2];
            }
            else if (code.StartsWith(";-)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[2];
            }
            else if (code.StartsWith(":O"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[3];
            }
            else if (code.StartsWith(":-O"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[3];
            }
            else if (code.StartsWith(":P"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[4];
            }
            else if (code.StartsWith(":-P"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[4];
            }
            else if (code.StartsWith("(H)"))
            {
                // Each parenthesised code is three characters long: an opening parenthesis, one
                // symbol and a closing parenthesis.
                last_emote_length = 3;
                return Emoticons.Pic[5];
            }
            else if (code.StartsWith(":@"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[6];
            }
            else if (code.StartsWith(":$"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[7];
            }
            else if (code.StartsWith(":-$"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[7];
            }
            else if (code.StartsWith(":S"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[8];
            }
            else if (code.StartsWith(":-S"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[8];
            }
            else if (code.StartsWith(":("))
            {
                last_emote_length = 2;
                return Emoticons.Pic[9];
            }
            else if (code.StartsWith(":-("))
            {
                last_emote_length = 3;
                return Emoticons.Pic[9];
            }
            else if (code.StartsWith(":'("))
            {
                // ":'(" has its own icon, separate from ":(" and ":-("; because ":'" is not a
                // 2-character shortcut, no earlier branch can catch it.
                last_emote_length = 3;
                return Emoticons.Pic[10];
            }
            else if (code.StartsWith(":|"))
            {
                last_emote_length = 2;
                return Emoticons.Pic[11];
            }
            else if (code.StartsWith(":-|"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[11];
            }
            else if (code.StartsWith("(6)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[12];
            }
            else if (code.StartsWith("(A)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[13];
            }
            else if (code.StartsWith("(L)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[14];
            }
            else if (code.StartsWith("(U)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[15];
            }
            else if (code.StartsWith("(M)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[16];
            }
            else if (code.StartsWith("(@)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[17];
            }
            else if (code.StartsWith("(&)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[18];
            }
            else if (code.StartsWith("(S)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[19];
            }
            else if (code.StartsWith("(*)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[20];
            }
            else if (code.StartsWith("(~)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[21];
            }
            else if (code.StartsWith("(E)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[22];
            }
            else if (code.StartsWith("(8)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[23];
            }
            else if (code.StartsWith("(F)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[24];
            }
            else if (code.StartsWith("(W)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[25];
            }
            else if (code.StartsWith("(O)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[26];
            }
            else if (code.StartsWith("(K)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[27];
            }
            else if (code.StartsWith("(G)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[28];
            }
            else if (code.StartsWith("(^)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[29];
            }
            else if (code.StartsWith("(P)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[30];
            }
            else if (code.StartsWith("(I)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[31];
            }
            else if (code.StartsWith("(C)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[32];
            }
            else if (code.StartsWith("(T)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[33];
            }
            else if (code.StartsWith("({)"))
            {
                // Braces are matched literally, and "({)" and "(})" select two distinct icons, 34
                // and 35.
                last_emote_length = 3;
                return Emoticons.Pic[34];
            }
            else if (code.StartsWith("(})"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[35];
            }
            else if (code.StartsWith("(B)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[36];
            }
            else if (code.StartsWith("(D)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[37];
            }
            else if (code.StartsWith("(Z)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[38];
            }
            else if (code.StartsWith("(X)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[39];
            }
            else if (code.StartsWith("(Y)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[40];
            }
            else if (code.StartsWith("(N)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[41];
            }
            else if (code.StartsWith(":["))
            {
                last_emote_length = 2;
                return Emoticons.Pic[42];
            }
            else if (code.StartsWith(":-["))
            {
                // Both ":[" and ":-[" return index 42, following the same pattern as the other
                // dash variants.
                last_emote_length = 3;
                return Emoticons.Pic[42];
            }
            else if (code.StartsWith("(1)"))
            {
                // The numbered codes "(1)" to "(4)" use slots 43 to 46, the highest indices any
                // shortcut returns.
                last_emote_length = 3;
                return Emoticons.Pic[43];
            }
            else if (code.StartsWith("(2)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[44];
            }
            else if (code.StartsWith("(3)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[45];
            }
            else if (code.StartsWith("(4)"))
            {
                last_emote_length = 3;
                return Emoticons.Pic[46];
            }
            else
            {
                // Also reached for an empty string. The reset to 0 matters because the static
                // field would otherwise still hold the previous call's length.
                last_emote_length = 0;
                return null;
            }
        }
    }
}
