/*
 * Immutable bundle of what a text painter needs for one call: the target Graphics, the bounds, the
 * font, the colors, the x and y offsets, the emoticon width, and switches for Ares font styles,
 * colors and emoticons. Every value is set once through the constructor and exposed through
 * getters only, so an instance cannot change after it is built.
 */
using System;
using System.Drawing;
using ICallisto;

namespace callisto
{
    class AresTextWriterArgs : EventArgs {
        private System.Drawing.Font font;
        private Rectangle bounds;
        private Graphics graphics;
        private int emote_width;
        private Color fore_color;
        private Color back_color;
        private bool allow_styles;
        private int x_offset;
        private int y_offset;
        private bool allow_colors;
        private bool allow_emoticons;

        public System.Drawing.Font Font { get { return font; } }
        public Rectangle Bounds { get { return bounds; } }
        public Graphics Graphics { get { return graphics; } }
        public int EmoticonWidth { get { return emote_width; } }
        public Color ForeColor { get { return fore_color; } }
        public Color BackColor { get { return back_color; } }
        public bool AllowAresFontStyles { get { return allow_styles; } }
        public int OffsetX { get { return x_offset; } }
        public int OffsetY { get { return y_offset; } }
        public bool AllowColors { get { return allow_colors; } }
        public bool AllowEmoticons { get { return allow_emoticons; } }

        /// <summary>
        /// Argument order (graphics, bounds, font, …) differs from the field order. The font and
        /// Graphics are only referenced and are never disposed here, so callers such as
        /// TopicPreview dispose args.Font themselves after painting.
        /// </summary>
        public AresTextWriterArgs(Graphics graphics, Rectangle bounds, System.Drawing.Font font, int emoticon_width, Color fore_color, Color back_color, bool allow_styles, int x_offset, int y_offset, bool allow_colors, bool allow_emoticons) {
            this.font = font;
            this.bounds = bounds;
            this.graphics = graphics;
            this.emote_width = emoticon_width;
            this.fore_color = fore_color;
            this.back_color = back_color;
            this.allow_styles = allow_styles;
            this.x_offset = x_offset;
            this.y_offset = y_offset;
            this.allow_colors = allow_colors;
            this.allow_emoticons = allow_emoticons;
        }
    }
}
