/*
 * Owner-drawn tooltip that previews topic text with Ares color codes applied. OnPopup measures the
 * text by painting it once onto a throwaway 1x1 bitmap and sizes the tooltip from the width
 * returned. OnDraw then paints the background, the border, a "Preview:" label and the same text.
 * Both handlers prepend the same leading space and use the same font, so the measured width
 * matches what is drawn.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace callisto
{
    class TopicPreview : ToolTip
    {
        public String TopicText {
            get { return _text; }
            set { _text = value; }
        }

        private String _text = String.Empty;
        /// <summary>
        /// One writer is reused for both measuring and drawing.
        /// </summary>
        private AresTextWriter ares = new AresTextWriter();

        public TopicPreview()
        {
            OwnerDraw = true;
            Popup += new PopupEventHandler(OnPopup);
            Draw += new DrawToolTipEventHandler(OnDraw);
        }

        private void OnPopup(Object sender, PopupEventArgs e)
        {
            // The graphics from a 1x1 bitmap are used only to get a width from PaintText; nothing
            // drawn on them is shown.
            Bitmap tmp_bitmap = new Bitmap(1, 1);
            Graphics tmp_graphics = Graphics.FromImage(tmp_bitmap);
            AresTextWriterArgs args = new AresTextWriterArgs(tmp_graphics, new Rectangle(0, 0, 1024, 32), new System.Drawing.Font("Verdana", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0), 16, Color.Black, Color.LightGoldenrodYellow, true, 0, 0, true, true);

            String text_out = " " + Helpers.FormatAresColorCodes(TopicText);
            int text_width = ares.PaintText(args, text_out);
            args.Font.Dispose();
            tmp_graphics.Dispose();
            tmp_bitmap.Dispose();

            // The width gets 10 px of padding with a 64 px minimum: a width of 30 gives 64 and a
            // width of 200 gives 210. The height is fixed at 40. A zero width yields a 0x0
            // tooltip, which OnDraw skips.
            if (text_width > 0)
                e.ToolTipSize = new Size((text_width + 10 > 64 ? text_width + 10 : 64), 40);
            else
                e.ToolTipSize = new Size(0, 0);
        }

        private void OnDraw(Object sender, DrawToolTipEventArgs e)
        {
            if (e.Bounds.Width > 0 && e.Bounds.Height > 0) {
                e.Graphics.FillRectangle(Brushes.LightGoldenrodYellow, e.Bounds);
                // Subtracting 1 from the width and height keeps the right and bottom border lines
                // inside the bounds.
                e.Graphics.DrawRectangle(Pens.Black, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
                System.Drawing.Font label_font = new System.Drawing.Font("Verdana", 8.0f, FontStyle.Regular, GraphicsUnit.Point, 0);
                e.Graphics.DrawString("Preview:", label_font, Brushes.Black, new PointF(e.Bounds.X + 3, e.Bounds.Y + 2));
                label_font.Dispose();

                // The text row is 16 px tall and starts 16 px below the top, under the label.
                Rectangle rect = new Rectangle(e.Bounds.X, e.Bounds.Y + 16, e.Bounds.Width, 16);

                AresTextWriterArgs args = new AresTextWriterArgs(e.Graphics, rect, new System.Drawing.Font("Verdana", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0), 16, Color.Black, Color.LightGoldenrodYellow, true, 0, 0, true, true);

                String text_out = " " + Helpers.FormatAresColorCodes(TopicText);
                ares.PaintText(args, text_out);
                // The font created for args is disposed here, because the args object never
                // disposes it.
                args.Font.Dispose();
            }
        }
    }
}
