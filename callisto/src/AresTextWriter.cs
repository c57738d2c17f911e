/*
 * Draws one line of chat text into a bounded area through GDI, reading inline control characters
 * as it goes: two-digit colour codes, bold, underline and italic toggles, and emoticon shortcuts.
 * PaintText walks the string once and updates the instance's colour and style fields. It hands
 * each plain character to DrawChar, which builds a font from those fields, measures the glyph and
 * draws it with ExtTextOutW. Drawing stops as soon as the running width reaches the bounds, and
 * the width used is returned.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

namespace callisto
{
    internal class AresTextWriter
    {

        [DllImport("gdi32")]
        private static extern int ExtTextOutW(
            IntPtr hdc, int x, int y, int wOptions,
            ref Rectangle lpRect, byte[] lpString,
            int nCount, ref int lpDx);

        [DllImport("gdi32")]
        public static extern int GetTextExtentPointW(int hdc, byte[] lpsz, int cbString, ref Size Size);

        [DllImport("gdi32")]
        private static extern IntPtr SetTextColor(IntPtr hdc, int crColor);

        [DllImport("gdi32")]
        private static extern IntPtr SelectObject(IntPtr hDc, IntPtr hObject);

        [DllImport("gdi32")]
        private static extern int SetBkColor(IntPtr hdc, int crColor);

        [DllImport("gdi32")]
        private static extern int SetBkMode(IntPtr hdc, int iBkMode);

        [DllImport("gdi32")]
        private static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Current style and colours. PaintText resets all five from the args at the start of each
        /// call, so codes in one text never carry into the next.
        /// </summary>
        private bool bold = false;
        private bool italic = false;
        private bool underline = false;
        private Color forecolor = Color.Black;
        private Color backcolor = SystemColors.Control;

        /// <summary>
        /// Returns how many pixels were used from Bounds.Left + OffsetX, which is less than the
        /// text needs when it is cut off at Bounds.Width.
        /// </summary>
        public int PaintText(AresTextWriterArgs e, string text)
        {
            Graphics graphics = e.Graphics;
            // Emoticons are square (EmoticonWidth on both sides) and centred vertically; e.g.
            // Bounds.Y 100, height 20 and width 16 draw at y 102.
            int yPos_Emote = e.Bounds.Y;
            if (e.Bounds.Height > e.EmoticonWidth)
                yPos_Emote += (e.Bounds.Height - e.EmoticonWidth) / 2; // align the emoticon properly.
            this.bold = e.Font.Bold;
            this.italic = e.Font.Italic;
            this.underline = e.Font.Underline;
            this.forecolor = e.ForeColor;
            this.backcolor = e.BackColor;
            string cleanText = text;
            int xPos = e.Bounds.Left + e.OffsetX;
            int start_xPos = xPos;

            for (int i = 0; i < cleanText.Length; i++)
            {
                if (e.AllowColors)
                {
                    // Code 3 plus two digits sets the text colour. The length check guarantees
                    // both digits exist, e.g. a code at i=2 needs a length of at least 5. If the
                    // digits don't parse, the code character falls through and is handled as
                    // ordinary text.
                    if (cleanText[i] == 3)
                    {                        
                        if (cleanText.Length >= i + 3)
                        {
                            string color = cleanText.Substring(i + 1, 2);
                            int aresColorCode = 0;
                            if (int.TryParse(color, out aresColorCode))
                            {
                                forecolor = GetColorFromCode(aresColorCode);
                                i += 2;
                                continue;
                            }
                        }
                    }
                    else if (cleanText[i] == 5)
                    {                        
                        // Code 5 works like code 3 but sets the fill colour used behind characters
                        // and emoticons.
                        if (cleanText.Length >= i + 3)
                        {
                            string color = cleanText.Substring(i + 1, 2);
                            int aresColorCode = 0;
                            if (int.TryParse(color, out aresColorCode))
                            {
                                backcolor = GetColorFromCode(aresColorCode);
                                i += 2;
                                continue;
                            }
                        }
                    }
                }

                // Codes 6, 7 and 9 toggle bold, underline and italic. Each is consumed without
                // drawing, so a second occurrence switches the style back off.
                if (e.AllowAresFontStyles)
                {
                    if (cleanText[i] == 6)
                    {
                        bold = !bold;
                        continue;
                    }
                    else if (cleanText[i] == 7)
                    {
                        underline = !underline;
                        continue;
                    }
                    else if (cleanText[i] == 9)
                    {
                        italic = !italic;
                        continue;
                    }
                }

                if (e.EmoticonWidth > 0 && e.AllowEmoticons)
                {
                    // The shortcut lookup uses the next three characters when they exist,
                    // otherwise two, uppercased. A candidate at the last character gives an empty
                    // shortcut and is drawn as text.
                    if (cleanText[i] == ';' || cleanText[i] == ':' || cleanText[i] == '(')
                    {
                        string shortcut = string.Empty;

                        if (cleanText.Length >= i + 3)
                            shortcut = cleanText.Substring(i, 3).ToUpper();
                        else if (cleanText.Length >= i + 2)
                            shortcut = cleanText.Substring(i, 2).ToUpper();

                        if (shortcut.Length > 0)
                        {
                            Bitmap em = Emoticons.GetEmoticonFromKeyboardShortcut(shortcut);
                            if (em != null)
                            {
                                // An emoticon that would overrun Bounds.Width ends the paint
                                // before it is drawn, whereas characters are checked only after
                                // drawing.
                                if ((xPos - start_xPos) + e.EmoticonWidth > e.Bounds.Width)
                                    return xPos - start_xPos;

                                //Draw the emote background
                                if (!backcolor.Equals(Color.Transparent))
                                    using (SolidBrush brush = new SolidBrush(backcolor))
                                        graphics.FillRectangle(brush, new Rectangle(xPos + 2, e.Bounds.Y, e.EmoticonWidth, e.Bounds.Height));
                                // draw emoticon
                                em.MakeTransparent(Color.Magenta);
                                // Drawn at xPos + 2 like characters, but xPos advances by
                                // EmoticonWidth only.
                                graphics.DrawImage(em, xPos + 2, yPos_Emote, e.EmoticonWidth, e.EmoticonWidth);
                                xPos += e.EmoticonWidth; // update xPos position
                                // e.g. a three-character match found at i=4 leaves i at 6, and the
                                // loop's increment resumes at 7.
                                i += (Emoticons.last_emote_length-1); // This -1 is required because of i++ in for loop
                                continue;
                            }                                                  
                        }
                    }
                }

                // We didnt special cases, so we draw the char.
                xPos += DrawChar(e, cleanText[i].ToString(), xPos + 2);

                // DrawChar returns the measured width even when it skips an overflowing character,
                // so this check then ends the paint.
                if ((xPos - start_xPos) >= e.Bounds.Width)        
                    return xPos - start_xPos;
            }

            return xPos - start_xPos;
        }

        /// <summary>
        /// Builds the style purely from the current toggles and ignores the prototype's own style.
        /// The toggles were seeded from e.Font, so an unstyled text keeps its font's look.
        /// </summary>
        private Font BuildFont(Font prototype)
        {
            FontStyle style;
            // Dono why but if the font is already bold or underline we got errors if we mix the styles so.
            if (bold)
                style = FontStyle.Bold;
            else
                style = FontStyle.Regular;

            if (italic) style = style | FontStyle.Italic;
            if (underline) style = style | FontStyle.Underline;

            return new Font(prototype, style);
        }

        /// <summary>
        /// Draws one character at x = pos and returns its measured width; pos already includes the
        /// 2-pixel gap PaintText adds. The device context is taken twice because GDI+ drawing, such
        /// as the background fill, cannot run while the HDC is held.
        /// </summary>
        private int DrawChar(AresTextWriterArgs e, string text, int pos)
        {
            using Font font = BuildFont(e.Font);
            Size size = new Size();

            // Measured with the character's own font selected, as it is drawn below.
            IntPtr hdc = e.Graphics.GetHdc();
            // Each HFONT from ToHfont is a separate GDI object, so it is deselected and deleted
            // after use.
            IntPtr hfont = font.ToHfont();
            IntPtr old = SelectObject(hdc, hfont);
            GetTextExtentPointW(hdc.ToInt32(), Encoding.Unicode.GetBytes(text), text.Length, ref size);
            SelectObject(hdc, old);
            DeleteObject(hfont);
            e.Graphics.ReleaseHdc();

            // A character that would cross Bounds.Right is measured but not drawn. The +2 matches
            // the padding in the background fill.
            if ((size.Width + 2 + pos) > e.Bounds.Right)
                return size.Width;

            // The fill spans the character's width plus 2 pixels and the full bounds height, so
            // adjacent characters form one continuous background.
            if (!backcolor.Equals(Color.Transparent))
                using (SolidBrush brush = new SolidBrush(backcolor))
                    e.Graphics.FillRectangle(brush, new Rectangle(pos, e.Bounds.Top, size.Width + 2, e.Bounds.Height));
         

            hdc = e.Graphics.GetHdc();
            hfont = font.ToHfont();
            old = SelectObject(hdc, hfont);
            SetBkMode(hdc, 1);
            SetTextColor(hdc, GetRGB(forecolor));
            if (!backcolor.Equals(Color.Transparent))
                SetBkColor(hdc,GetRGB(backcolor));                          

            //Encoding unicode is required so we can have asian charsets.
            int dx = 0;
            Rectangle rect = e.Bounds;
            // Text is sent as UTF-16 bytes with its character count, at Bounds.Top + OffsetY.
            ExtTextOutW(hdc, pos, e.Bounds.Top + e.OffsetY, 0, ref rect, Encoding.Unicode.GetBytes(text), text.Length, ref dx);
            SelectObject(hdc, old);
            DeleteObject(hfont);
            e.Graphics.ReleaseHdc(hdc);
      
            return size.Width;
        }

        /// <summary>
        /// Packs a colour in GDI's 0x00BBGGRR order; e.g. Orange (255, 165, 0) gives 165 * 0x100 +
        /// 255 = 42495.
        /// </summary>
        private int GetRGB(Color color)
        {
            int r = color.R;
            int g = color.G;
            int b = color.B;
            if (r > 255) r = 255;
            if (g > 255) g = 255;
            if (b > 255) b = 255;
            return b * 0x10000 + g * 0x100 + r;
        }

        /// <summary>
        /// Maps codes 1 to 15 to a fixed palette. Any other value, including 00 and 16 to 99, gives
        /// White.
        /// </summary>
        private Color GetColorFromCode(int code)
        {
            switch (code)
            {
                case 1:
                    return Color.Black;
                case 2:
                    return Color.Navy;
                case 3:
                    return Color.Green;
                case 4:
                    return Color.Red;
                case 5:
                    return Color.Maroon;
                case 6:
                    return Color.Purple;
                case 7:
                    return Color.Orange;
                case 8:
                    return Color.Yellow;
                case 9:
                    return Color.Lime;
                case 10:
                    return Color.Teal;
                case 11:
                    return Color.Aqua;
                case 12:
                    return Color.Blue;
                case 13:
                    return Color.Fuchsia;
                case 14:
                    return Color.Gray;
                case 15:
                    return Color.Silver;
                default:
                    return Color.White;
            }
        }

    }
}
